alter table {tablePrefix}Activity add column SourceId text;
alter table {tablePrefix}Activity add column Other text;
