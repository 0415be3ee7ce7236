create table {tablePrefix}Screenshot (
    ReportId integer not null,
    Sequence integer not null,
    LocalTime text not null,
    UtcTime text not null,
    Width integer not null,
    Height integer not null,
    ApplicationChanged integer not null,
    FileName text not null,
    FileSize integer not null,
    ThumbnailFileSize integer not null,
    ChangeId integer,
    Other text,
    primary key (ReportId, Sequence)
);
