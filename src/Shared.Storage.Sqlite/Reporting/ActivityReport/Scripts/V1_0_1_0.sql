create table {tablePrefix}Activity (ReportId integer not null, ActivityId integer not null, Name text, GroupId integer, StartLocalTime text, EndLocalTime text, primary key (ReportId, ActivityId));
