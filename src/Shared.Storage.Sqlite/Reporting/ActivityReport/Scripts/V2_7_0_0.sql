alter table {tablePrefix}Activity add column Status integer;
