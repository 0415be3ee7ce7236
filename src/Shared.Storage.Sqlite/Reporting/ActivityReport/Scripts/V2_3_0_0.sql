alter table {tablePrefix}Activity add column Notes text;
alter table {tablePrefix}Activity add column RelatedActivityId integer;
