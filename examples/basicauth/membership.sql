-- Users and roles of the module's example site, in the tables of Mono's SqliteMembershipProvider and
-- SqliteRoleProvider (clear passwords): sqlite3 App_Data/membership.db < membership.sql
CREATE TABLE Users (
    pId TEXT PRIMARY KEY, Username TEXT NOT NULL, ApplicationName TEXT NOT NULL, Email TEXT, Comment TEXT,
    Password TEXT NOT NULL, PasswordQuestion TEXT, PasswordAnswer TEXT, IsApproved INTEGER,
    LastActivityDate DATETIME, LastLoginDate DATETIME, LastPasswordChangedDate DATETIME, CreationDate DATETIME,
    IsOnLine INTEGER, IsLockedOut INTEGER, LastLockedOutDate DATETIME,
    FailedPasswordAttemptCount INTEGER, FailedPasswordAttemptWindowStart DATETIME,
    FailedPasswordAnswerAttemptCount INTEGER, FailedPasswordAnswerAttemptWindowStart DATETIME
);
CREATE TABLE Roles (Rolename TEXT NOT NULL, ApplicationName TEXT NOT NULL, PRIMARY KEY (Rolename, ApplicationName));
CREATE TABLE UsersInRoles (
    Username TEXT NOT NULL, Rolename TEXT NOT NULL, ApplicationName TEXT NOT NULL,
    PRIMARY KEY (Username, Rolename, ApplicationName)
);
INSERT INTO Users VALUES ('3f2c7b1e-0001-4d1a-8a00-000000000001', 'ann', '/', 'ann@example.org', NULL, 'ann-pass', NULL, NULL, 1,
    '2026-01-01 00:00:00', NULL, '2026-01-01 00:00:00', '2026-01-01 00:00:00', 0, 0, NULL, 0, '2026-01-01 00:00:00', 0, '2026-01-01 00:00:00');
INSERT INTO Users VALUES ('3f2c7b1e-0002-4d1a-8a00-000000000002', 'bob', '/', 'bob@example.org', NULL, 'bob:pass', NULL, NULL, 1,
    '2026-01-01 00:00:00', NULL, '2026-01-01 00:00:00', '2026-01-01 00:00:00', 0, 0, NULL, 0, '2026-01-01 00:00:00', 0, '2026-01-01 00:00:00');
INSERT INTO Roles VALUES ('Bloggers', '/');
INSERT INTO Roles VALUES ('Editors', '/');
INSERT INTO UsersInRoles VALUES ('ann', 'Bloggers', '/');
INSERT INTO UsersInRoles VALUES ('ann', 'Editors', '/');
