create table {tablePrefix}Timeline (ReportId integer primary key, Name text);
create table {tablePrefix}Group (ReportId integer not null, GroupId integer not null, Name text, primary key (ReportId, GroupId));
create table {tablePrefix}GroupList (ReportId integer not null, GroupListId integer not null, Name text, primary key (ReportId, GroupListId));
create table {tablePrefix}GroupListItem (ReportId integer not null, GroupListId integer not null, GroupId integer not null, primary key (ReportId, GroupListId, GroupId));
