drop table {tablePrefix}Activity;
