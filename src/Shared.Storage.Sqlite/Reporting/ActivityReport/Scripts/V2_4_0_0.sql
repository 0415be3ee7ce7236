alter table {tablePrefix}Activity add column CurrentChangeSequence integer;
alter table {tablePrefix}Activity add column CurrentChangeRandomValue integer;
alter table {tablePrefix}CommonGroup add column UpperKey text;
alter table {tablePrefix}CommonGroupList add column UpperKey text;
