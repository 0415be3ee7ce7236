create table {tablePrefix}Timeline (
    ReportId integer primary key,
    TimelineKey text,
    PublishKey text,
    Name text,
    SchemaName text,
    SchemaVersion text,
    BaseSchemaName text,
    BaseSchemaVersion text,
    OwnerId integer,
    EnvironmentId text,
    Other text
);

create table {tablePrefix}Folder (
    ReportId integer not null,
    FolderId integer not null,
    [Key] text,
    Name text,
    Color text,
    SourceId text,
    CurrentChangeSequence integer,
    CurrentChangeRandomValue integer,
    Other text,
    primary key (ReportId, FolderId)
);

create table {tablePrefix}Group (
    ReportId integer not null,
    GroupId integer not null,
    ReportGroupType integer not null,
    KeyHash text,
    [Key] text,
    Name text,
    Color text,
    SkipColor integer,
    Icon16 blob,
    Icon32 blob,
    FolderId integer,
    GroupType text,
    IsBillable integer,
    CommonId integer,
    SourceId text,
    CurrentChangeSequence integer,
    CurrentChangeRandomValue integer,
    Other text,
    primary key (ReportId, GroupId)
);

create table {tablePrefix}GroupList (
    ReportId integer not null,
    GroupListId integer not null,
    ReportGroupType integer not null,
    KeyHash text,
    [Key] text,
    Name text,
    Color text,
    IsBillable integer,
    CommonId integer,
    SourceId text,
    CurrentChangeSequence integer,
    CurrentChangeRandomValue integer,
    Other text,
    primary key (ReportId, GroupListId)
);

create table {tablePrefix}GroupListItem (
    ReportId integer not null,
    GroupListId integer not null,
    GroupId integer not null,
    DisplayOrder integer,
    primary key (ReportId, GroupListId, GroupId)
);
