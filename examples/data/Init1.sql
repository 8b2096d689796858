if object_id('dbo.DbVersion') is null
    create table dbo.DbVersion(Major int not null, Minor int not null, Build int not null, Revision int not null)
