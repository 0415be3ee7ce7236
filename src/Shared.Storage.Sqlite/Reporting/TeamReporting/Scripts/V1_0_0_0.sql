create table {tablePrefix}Team (TeamId integer primary key, Name text);
