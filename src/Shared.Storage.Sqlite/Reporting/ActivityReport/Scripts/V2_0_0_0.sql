create table {tablePrefix}Activity (
    ReportId integer not null,
    ActivityId integer not null,
    Name text,
    GroupId integer,
    CommonGroupId integer,
    GroupListId integer,
    CommonGroupListId integer,
    IsActive integer,
    StartLocalTime text not null,
    StartUtcTime text not null,
    EndLocalTime text not null,
    EndUtcTime text not null,
    primary key (ReportId, ActivityId)
);

create table {tablePrefix}ActivityByHour (
    ReportId integer not null,
    Hour text not null,
    ActivityId integer not null,
    primary key (ReportId, Hour, ActivityId)
);

create table {tablePrefix}TimelineSummary (
    ReportId integer primary key,
    StartActivityId integer,
    StartLocalTime text,
    StartUtcTime text,
    EndActivityId integer,
    EndLocalTime text,
    EndUtcTime text,
    ActiveStartActivityId integer,
    ActiveStartLocalTime text,
    ActiveStartUtcTime text,
    ActiveEndActivityId integer,
    ActiveEndLocalTime text,
    ActiveEndUtcTime text
);

create table {tablePrefix}CommonGroup (
    CommonId integer primary key,
    ReportGroupType integer not null,
    KeyHash text not null,
    GroupType text,
    [Key] text,
    Name text,
    Color text,
    Icon16 blob,
    Icon32 blob
);

create table {tablePrefix}CommonGroupList (
    CommonId integer primary key,
    ReportGroupType integer not null,
    KeyHash text not null,
    [Key] text,
    Name text,
    Color text
);
