create table {tablePrefix}Category (CategoryId integer primary key, Name text);
