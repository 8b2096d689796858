if col_length('dbo.Customer', 'Email') is null
    alter table dbo.Customer add Email nvarchar(200) null
