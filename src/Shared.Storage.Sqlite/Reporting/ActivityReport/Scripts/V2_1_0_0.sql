create table {tablePrefix}ApplicationByDay (ReportId integer not null, Hour text not null, CommonId integer not null, TotalSeconds integer not null, primary key (ReportId, Hour, CommonId));
create table {tablePrefix}DocumentByDay (ReportId integer not null, Hour text not null, CommonId integer not null, TotalSeconds integer not null, primary key (ReportId, Hour, CommonId));
create table {tablePrefix}TagByDay (ReportId integer not null, Hour text not null, CommonId integer not null, TotalSeconds integer not null, primary key (ReportId, Hour, CommonId));
create table {tablePrefix}TagListByDay (ReportId integer not null, Hour text not null, CommonId integer not null, TotalSeconds integer not null, primary key (ReportId, Hour, CommonId));
