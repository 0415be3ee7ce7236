drop table {tablePrefix}GroupReport;
