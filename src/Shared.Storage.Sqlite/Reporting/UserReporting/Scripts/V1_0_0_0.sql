create table {tablePrefix}User (UserId integer primary key, Name text);
