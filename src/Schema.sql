-- Tables of the gateway, in plain T-SQL that SQL Server and the stand-in in stubs/ both take.
-- BemsMonitoringPointConfig is read by column position (Creating_Setting_File.WriteToStream).
CREATE TABLE BemsMonitoringPointConfig (
    SiteId int,
    FacilityTypeId int,
    FacilityCode int,
    PropertyId int,
    SumYN nvarchar(10),
    AvgYN nvarchar(10),
    Th nvarchar(50),
    TagName nvarchar(100),
    InverseYN nvarchar(10)
);
CREATE TABLE BemsMonitoringPointHistory15min (
    SiteId int,
    FacilityTypeId int,
    FacilityCode int,
    PropertyId int,
    CreatedDateTime datetime,
    CurrentValue float
);
CREATE TABLE BemsMonitoringPointHistoryHourly (
    SiteId int,
    FacilityTypeId int,
    FacilityCode int,
    PropertyId int,
    CreatedDateTime datetime,
    CurrentValue float
);
CREATE TABLE BemsMonitoringPointHistoryDaily (
    SiteId int,
    FacilityTypeId int,
    FacilityCode int,
    PropertyId int,
    CreatedDateTime datetime,
    DailyValue float,
    MaxValue float,
    MinValue float
);
