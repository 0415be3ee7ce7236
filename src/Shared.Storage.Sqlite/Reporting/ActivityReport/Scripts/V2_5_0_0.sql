alter table {tablePrefix}Activity add column IsBillable integer;
alter table {tablePrefix}CommonGroup add column IsBillable integer;
alter table {tablePrefix}CommonGroupList add column IsBillable integer;
