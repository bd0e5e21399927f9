-- GCrawlerProduction: the tables and columns that Program.cs uses
create table infosources (id int identity(1,1) primary key, name nvarchar(1000), round int not null default 0);
create table jobs (id int identity(1,1) primary key, state int, url nvarchar(1000), projectid int, infosourceid int, round int,
    page int, indonpage int, forentityid int, price nvarchar(100), listingstatus nvarchar(1000));
create table entities (id int identity(1,1) primary key, url nvarchar(1000), besturlid int, state int);
create table AttributeTypes (id int identity(1,1) primary key, name nvarchar(1000));
create table JobsAttributesValues (id int identity(1,1) primary key, attributetypeid int, jobid int, value nvarchar(4000), datecreated datetime);
create table eventlog (id int identity(1,1) primary key, [event] ntext);
