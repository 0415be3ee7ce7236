create table {tablePrefix}GroupReport (ReportId integer not null, GroupId integer not null, Hour text not null, TotalSeconds integer, primary key (ReportId, GroupId, Hour));
