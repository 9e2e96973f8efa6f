-- The membership users of the controls' example site, for the SQL Server stand-in's database:
-- sqlite3 users.db < users.sql
CREATE TABLE aspnet_users (
    UserId TEXT PRIMARY KEY,
    UserName TEXT NOT NULL,
    LoweredUserName TEXT NOT NULL,
    LastActivityDate TEXT NOT NULL
);
INSERT INTO aspnet_users VALUES ('7c1a0d9e-0001-4a6b-9f00-000000000001', 'ann', 'ann', '2026-04-06T09:00:00');
INSERT INTO aspnet_users VALUES ('7c1a0d9e-0002-4a6b-9f00-000000000002', 'bob', 'bob', '2026-04-05T08:00:00');
INSERT INTO aspnet_users VALUES ('7c1a0d9e-0003-4a6b-9f00-000000000003', 'cara', 'cara', '2026-04-04T08:00:00');
