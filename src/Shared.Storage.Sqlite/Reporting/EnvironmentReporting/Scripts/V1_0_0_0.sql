create table {tablePrefix}Environment (EnvironmentId text primary key, OperatingSystem text);
