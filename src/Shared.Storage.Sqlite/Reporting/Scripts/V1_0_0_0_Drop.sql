drop table {tablePrefix}GroupListItem;
drop table {tablePrefix}GroupList;
drop table {tablePrefix}Group;
drop table {tablePrefix}Timeline;
