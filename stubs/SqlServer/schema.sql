-- Stand-in for SQL Server's ASP.NET application services database (aspnet_regsql): the tables and,
-- as PostgreSQL functions in schema dbo, the stored procedures that System.Web's SqlMembershipProvider,
-- SqlRoleProvider and SqlProfileProvider call. Parameter names are quoted as the providers send them;
-- a return value comes back as the column "ReturnVal" ("ReturnValue" for the paged user lists).
-- Times are taken from the database clock in UTC, whatever the caller passes as CurrentTimeUtc.
DROP SCHEMA IF EXISTS dbo CASCADE;
CREATE SCHEMA dbo;
SET search_path = dbo;

CREATE TABLE aspnet_Applications (
    ApplicationId uuid PRIMARY KEY,
    ApplicationName text NOT NULL,
    LoweredApplicationName text NOT NULL UNIQUE
);

CREATE TABLE aspnet_Users (
    UserId uuid PRIMARY KEY,
    ApplicationId uuid NOT NULL REFERENCES aspnet_Applications,
    UserName text NOT NULL,
    LoweredUserName text NOT NULL,
    IsAnonymous boolean NOT NULL DEFAULT false,
    LastActivityDate timestamp NOT NULL,
    UNIQUE (ApplicationId, LoweredUserName)
);

CREATE TABLE aspnet_Membership (
    UserId uuid PRIMARY KEY REFERENCES aspnet_Users,
    ApplicationId uuid NOT NULL REFERENCES aspnet_Applications,
    Password text NOT NULL,
    PasswordFormat int NOT NULL,
    PasswordSalt text NOT NULL,
    Email text,
    LoweredEmail text,
    PasswordQuestion text,
    PasswordAnswer text,
    IsApproved boolean NOT NULL,
    IsLockedOut boolean NOT NULL DEFAULT false,
    CreateDate timestamp NOT NULL,
    LastLoginDate timestamp NOT NULL,
    LastPasswordChangedDate timestamp NOT NULL,
    LastLockoutDate timestamp NOT NULL DEFAULT '1754-01-01',
    FailedPasswordAttemptCount int NOT NULL DEFAULT 0,
    FailedPasswordAttemptWindowStart timestamp NOT NULL DEFAULT '1754-01-01',
    FailedPasswordAnswerAttemptCount int NOT NULL DEFAULT 0,
    FailedPasswordAnswerAttemptWindowStart timestamp NOT NULL DEFAULT '1754-01-01',
    Comment text
);

CREATE TABLE aspnet_Roles (
    RoleId uuid PRIMARY KEY,
    ApplicationId uuid NOT NULL REFERENCES aspnet_Applications,
    RoleName text NOT NULL,
    LoweredRoleName text NOT NULL,
    UNIQUE (ApplicationId, LoweredRoleName)
);

CREATE TABLE aspnet_UsersInRoles (
    UserId uuid NOT NULL REFERENCES aspnet_Users,
    RoleId uuid NOT NULL REFERENCES aspnet_Roles,
    PRIMARY KEY (UserId, RoleId)
);

CREATE TABLE aspnet_Profile (
    UserId uuid PRIMARY KEY REFERENCES aspnet_Users,
    PropertyNames text NOT NULL,
    PropertyValuesString text NOT NULL,
    PropertyValuesBinary bytea NOT NULL,
    LastUpdatedDate timestamp NOT NULL
);

-- Helpers
CREATE FUNCTION utc_now() RETURNS timestamp LANGUAGE sql AS $$ SELECT (now() AT TIME ZONE 'utc')::timestamp $$;

CREATE FUNCTION app_id(name text, create_missing boolean) RETURNS uuid LANGUAGE plpgsql AS $$
DECLARE id uuid;
BEGIN
    SELECT ApplicationId INTO id FROM aspnet_Applications WHERE LoweredApplicationName = lower(name);
    IF id IS NULL AND create_missing THEN
        id := gen_random_uuid();
        INSERT INTO aspnet_Applications VALUES (id, name, lower(name));
    END IF;
    RETURN id;
END $$;

CREATE FUNCTION user_id(app uuid, name text) RETURNS uuid LANGUAGE sql AS $$
    SELECT UserId FROM aspnet_Users WHERE ApplicationId = app AND LoweredUserName = lower(name)
$$;

CREATE FUNCTION ensure_user(app uuid, name text, anonymous boolean) RETURNS uuid LANGUAGE plpgsql AS $$
DECLARE id uuid := user_id(app, name);
BEGIN
    IF id IS NULL THEN
        id := gen_random_uuid();
        INSERT INTO aspnet_Users VALUES (id, app, name, lower(name), anonymous, utc_now());
    END IF;
    RETURN id;
END $$;

CREATE FUNCTION split_names(names text) RETURNS SETOF text LANGUAGE sql AS $$
    SELECT DISTINCT trim(n) FROM unnest(string_to_array(names, ',')) AS n WHERE trim(n) <> ''
$$;

CREATE FUNCTION aspnet_CheckSchemaVersion("Feature" text, "CompatibleSchemaVersion" text, OUT "ReturnVal" int) LANGUAGE sql AS $$
    SELECT CASE WHEN lower("Feature") IN ('membership', 'role manager', 'profile') AND "CompatibleSchemaVersion" = '1' THEN 0 ELSE 1 END
$$;

-- Roles
CREATE FUNCTION aspnet_Roles_CreateRole("ApplicationName" text, "RoleName" text, OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
DECLARE app uuid := app_id("ApplicationName", true);
BEGIN
    IF EXISTS (SELECT 1 FROM aspnet_Roles WHERE ApplicationId = app AND LoweredRoleName = lower("RoleName")) THEN
        "ReturnVal" := 1;
        RETURN;
    END IF;
    INSERT INTO aspnet_Roles VALUES (gen_random_uuid(), app, "RoleName", lower("RoleName"));
    "ReturnVal" := 0;
END $$;

CREATE FUNCTION aspnet_Roles_DeleteRole("ApplicationName" text, "RoleName" text, "DeleteOnlyIfRoleIsEmpty" boolean, OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
DECLARE role uuid;
BEGIN
    SELECT RoleId INTO role FROM aspnet_Roles WHERE ApplicationId = app_id("ApplicationName", false) AND LoweredRoleName = lower("RoleName");
    IF role IS NULL THEN
        "ReturnVal" := 1;
    ELSIF "DeleteOnlyIfRoleIsEmpty" AND EXISTS (SELECT 1 FROM aspnet_UsersInRoles WHERE RoleId = role) THEN
        "ReturnVal" := 2;
    ELSE
        DELETE FROM aspnet_UsersInRoles WHERE RoleId = role;
        DELETE FROM aspnet_Roles WHERE RoleId = role;
        "ReturnVal" := 0;
    END IF;
END $$;

CREATE FUNCTION aspnet_Roles_RoleExists("ApplicationName" text, "RoleName" text, OUT "ReturnVal" int) LANGUAGE sql AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM aspnet_Roles WHERE ApplicationId = app_id("ApplicationName", false) AND LoweredRoleName = lower("RoleName")) THEN 1 ELSE 0 END
$$;

CREATE FUNCTION aspnet_Roles_GetAllRoles("ApplicationName" text) RETURNS TABLE ("RoleName" text) LANGUAGE sql AS $$
    SELECT RoleName FROM aspnet_Roles WHERE ApplicationId = app_id("ApplicationName", false) ORDER BY RoleName
$$;

CREATE FUNCTION aspnet_UsersInRoles_AddUsersToRoles("RoleNames" text, "UserNames" text, "ApplicationName" text, "CurrentTimeUtc" timestamp, OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
DECLARE app uuid := app_id("ApplicationName", true);
BEGIN
    IF EXISTS (SELECT 1 FROM split_names("RoleNames") r WHERE NOT EXISTS (SELECT 1 FROM aspnet_Roles WHERE ApplicationId = app AND LoweredRoleName = lower(r))) THEN
        "ReturnVal" := 2;
        RETURN;
    END IF;
    -- Users the store does not know yet (directory accounts) are added to it.
    PERFORM ensure_user(app, u, false) FROM split_names("UserNames") u;
    IF EXISTS (SELECT 1 FROM aspnet_UsersInRoles ur JOIN aspnet_Users us ON us.UserId = ur.UserId JOIN aspnet_Roles ro ON ro.RoleId = ur.RoleId
               WHERE us.ApplicationId = app AND us.LoweredUserName IN (SELECT lower(u) FROM split_names("UserNames") u)
                 AND ro.LoweredRoleName IN (SELECT lower(r) FROM split_names("RoleNames") r)) THEN
        "ReturnVal" := 3;
        RETURN;
    END IF;
    INSERT INTO aspnet_UsersInRoles
        SELECT us.UserId, ro.RoleId FROM aspnet_Users us, aspnet_Roles ro
         WHERE us.ApplicationId = app AND ro.ApplicationId = app
           AND us.LoweredUserName IN (SELECT lower(u) FROM split_names("UserNames") u)
           AND ro.LoweredRoleName IN (SELECT lower(r) FROM split_names("RoleNames") r);
    "ReturnVal" := 0;
END $$;

CREATE FUNCTION aspnet_UsersInRoles_RemoveUsersFromRoles("UserNames" text, "RoleNames" text, "ApplicationName" text, OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
DECLARE app uuid := app_id("ApplicationName", false);
BEGIN
    IF EXISTS (SELECT 1 FROM split_names("UserNames") u WHERE user_id(app, u) IS NULL) THEN
        "ReturnVal" := 1;
    ELSIF EXISTS (SELECT 1 FROM split_names("RoleNames") r WHERE NOT EXISTS (SELECT 1 FROM aspnet_Roles WHERE ApplicationId = app AND LoweredRoleName = lower(r))) THEN
        "ReturnVal" := 2;
    ELSIF EXISTS (SELECT 1 FROM split_names("UserNames") u, split_names("RoleNames") r
                   WHERE NOT EXISTS (SELECT 1 FROM aspnet_UsersInRoles ur JOIN aspnet_Roles ro ON ro.RoleId = ur.RoleId
                                      WHERE ur.UserId = user_id(app, u) AND ro.ApplicationId = app AND ro.LoweredRoleName = lower(r))) THEN
        "ReturnVal" := 3;
    ELSE
        DELETE FROM aspnet_UsersInRoles ur USING aspnet_Users us, aspnet_Roles ro
         WHERE ur.UserId = us.UserId AND ur.RoleId = ro.RoleId AND us.ApplicationId = app AND ro.ApplicationId = app
           AND us.LoweredUserName IN (SELECT lower(u) FROM split_names("UserNames") u)
           AND ro.LoweredRoleName IN (SELECT lower(r) FROM split_names("RoleNames") r);
        "ReturnVal" := 0;
    END IF;
END $$;

CREATE FUNCTION aspnet_UsersInRoles_IsUserInRole("RoleName" text, "UserName" text, "ApplicationName" text, OUT "ReturnVal" int) LANGUAGE sql AS $$
    SELECT CASE WHEN EXISTS (SELECT 1 FROM aspnet_UsersInRoles ur JOIN aspnet_Users us ON us.UserId = ur.UserId JOIN aspnet_Roles ro ON ro.RoleId = ur.RoleId
                              WHERE ro.ApplicationId = app_id("ApplicationName", false) AND us.LoweredUserName = lower("UserName")
                                AND ro.LoweredRoleName = lower("RoleName")) THEN 1 ELSE 0 END
$$;

CREATE FUNCTION aspnet_UsersInRoles_GetRolesForUser("UserName" text, "ApplicationName" text) RETURNS TABLE ("RoleName" text) LANGUAGE sql AS $$
    SELECT ro.RoleName FROM aspnet_UsersInRoles ur JOIN aspnet_Users us ON us.UserId = ur.UserId JOIN aspnet_Roles ro ON ro.RoleId = ur.RoleId
     WHERE ro.ApplicationId = app_id("ApplicationName", false) AND us.LoweredUserName = lower("UserName") ORDER BY ro.RoleName
$$;

CREATE FUNCTION aspnet_UsersInRoles_GetUsersInRoles("RoleName" text, "ApplicationName" text) RETURNS TABLE ("UserName" text) LANGUAGE sql AS $$
    SELECT us.UserName FROM aspnet_UsersInRoles ur JOIN aspnet_Users us ON us.UserId = ur.UserId JOIN aspnet_Roles ro ON ro.RoleId = ur.RoleId
     WHERE ro.ApplicationId = app_id("ApplicationName", false) AND ro.LoweredRoleName = lower("RoleName") ORDER BY us.UserName
$$;

CREATE FUNCTION aspnet_UsersInRoles_FindUsersInRole("ApplicationName" text, "RoleName" text, "UsernameToMatch" text) RETURNS TABLE ("UserName" text) LANGUAGE sql AS $$
    SELECT us.UserName FROM aspnet_UsersInRoles ur JOIN aspnet_Users us ON us.UserId = ur.UserId JOIN aspnet_Roles ro ON ro.RoleId = ur.RoleId
     WHERE ro.ApplicationId = app_id("ApplicationName", false) AND ro.LoweredRoleName = lower("RoleName")
       AND us.LoweredUserName LIKE lower("UsernameToMatch") ORDER BY us.UserName
$$;

-- Membership
CREATE FUNCTION aspnet_Membership_CreateUser("ApplicationName" text, "UserName" text, "Password" text, "PasswordSalt" text, "Email" text,
    "PasswordQuestion" text, "PasswordAnswer" text, "IsApproved" boolean, "CurrentTimeUtc" timestamp, "CreateDate" timestamp,
    "UniqueEmail" boolean, "PasswordFormat" int, INOUT "UserId" uuid, OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
DECLARE app uuid := app_id("ApplicationName", true);
        existing uuid := user_id(app, "UserName");
        now timestamp := utc_now();
BEGIN
    IF existing IS NOT NULL AND EXISTS (SELECT 1 FROM aspnet_Membership WHERE UserId = existing) THEN
        "ReturnVal" := 6;
        RETURN;
    END IF;
    IF existing IS NULL AND EXISTS (SELECT 1 FROM aspnet_Users WHERE UserId = "UserId") THEN
        "ReturnVal" := 10;
        RETURN;
    END IF;
    IF "UniqueEmail" AND EXISTS (SELECT 1 FROM aspnet_Membership WHERE ApplicationId = app AND LoweredEmail = lower("Email")) THEN
        "ReturnVal" := 7;
        RETURN;
    END IF;
    IF existing IS NULL THEN
        INSERT INTO aspnet_Users VALUES ("UserId", app, "UserName", lower("UserName"), false, now);
    ELSE
        "UserId" := existing;
    END IF;
    INSERT INTO aspnet_Membership (UserId, ApplicationId, Password, PasswordFormat, PasswordSalt, Email, LoweredEmail, PasswordQuestion,
                                   PasswordAnswer, IsApproved, CreateDate, LastLoginDate, LastPasswordChangedDate)
        VALUES ("UserId", app, "Password", "PasswordFormat", "PasswordSalt", "Email", lower("Email"), "PasswordQuestion",
                "PasswordAnswer", "IsApproved", now, now, now);
    "ReturnVal" := 0;
END $$;

CREATE FUNCTION aspnet_Membership_GetUserByName("UserName" text, "ApplicationName" text, "CurrentTimeUtc" timestamp, "UpdateLastActivity" boolean)
RETURNS TABLE ("Email" text, "PasswordQuestion" text, "Comment" text, "IsApproved" boolean, "CreateDate" timestamp, "LastLoginDate" timestamp,
               "LastActivityDate" timestamp, "LastPasswordChangedDate" timestamp, "UserId" uuid, "IsLockedOut" boolean, "LastLockoutDate" timestamp)
LANGUAGE plpgsql AS $$
DECLARE id uuid := user_id(app_id("ApplicationName", false), "UserName");
BEGIN
    IF "UpdateLastActivity" THEN
        UPDATE aspnet_Users SET LastActivityDate = utc_now() WHERE UserId = id;
    END IF;
    RETURN QUERY SELECT m.Email, m.PasswordQuestion, m.Comment, m.IsApproved, m.CreateDate, m.LastLoginDate, u.LastActivityDate,
                        m.LastPasswordChangedDate, u.UserId, m.IsLockedOut, m.LastLockoutDate
                   FROM aspnet_Users u JOIN aspnet_Membership m ON m.UserId = u.UserId WHERE u.UserId = id;
END $$;

CREATE FUNCTION aspnet_Membership_GetUserByUserId("UserId" uuid, "CurrentTimeUtc" timestamp, "UpdateLastActivity" boolean)
RETURNS TABLE ("Email" text, "PasswordQuestion" text, "Comment" text, "IsApproved" boolean, "CreateDate" timestamp, "LastLoginDate" timestamp,
               "LastActivityDate" timestamp, "LastPasswordChangedDate" timestamp, "UserName" text, "IsLockedOut" boolean, "LastLockoutDate" timestamp)
LANGUAGE plpgsql AS $$
DECLARE id uuid := "UserId";
BEGIN
    IF "UpdateLastActivity" THEN
        UPDATE aspnet_Users SET LastActivityDate = utc_now() WHERE aspnet_Users.UserId = id;
    END IF;
    RETURN QUERY SELECT m.Email, m.PasswordQuestion, m.Comment, m.IsApproved, m.CreateDate, m.LastLoginDate, u.LastActivityDate,
                        m.LastPasswordChangedDate, u.UserName, m.IsLockedOut, m.LastLockoutDate
                   FROM aspnet_Users u JOIN aspnet_Membership m ON m.UserId = u.UserId WHERE u.UserId = id;
END $$;

CREATE FUNCTION aspnet_Membership_GetUserByEmail("ApplicationName" text, "Email" text) RETURNS TABLE ("UserName" text) LANGUAGE sql AS $$
    SELECT u.UserName FROM aspnet_Users u JOIN aspnet_Membership m ON m.UserId = u.UserId
     WHERE m.ApplicationId = app_id("ApplicationName", false) AND m.LoweredEmail IS NOT DISTINCT FROM lower("Email") ORDER BY u.UserName
$$;

-- The paged user lists: one row a user, and the count of all matches in "ReturnValue".
CREATE FUNCTION users_page(app uuid, name_pattern text, email_pattern text, page_index int, page_size int)
RETURNS TABLE ("UserName" text, "Email" text, "PasswordQuestion" text, "Comment" text, "IsApproved" boolean, "CreateDate" timestamp,
               "LastLoginDate" timestamp, "LastActivityDate" timestamp, "LastPasswordChangedDate" timestamp, "UserId" uuid,
               "IsLockedOut" boolean, "LastLockoutDate" timestamp, "ReturnValue" int)
LANGUAGE sql AS $$
    SELECT u.UserName, m.Email, m.PasswordQuestion, m.Comment, m.IsApproved, m.CreateDate, m.LastLoginDate, u.LastActivityDate,
           m.LastPasswordChangedDate, u.UserId, m.IsLockedOut, m.LastLockoutDate, (count(*) OVER ())::int
      FROM aspnet_Users u JOIN aspnet_Membership m ON m.UserId = u.UserId
     WHERE u.ApplicationId = app
       AND (name_pattern IS NULL OR u.LoweredUserName LIKE lower(name_pattern))
       AND (email_pattern IS NULL OR m.LoweredEmail LIKE lower(email_pattern))
     ORDER BY u.UserName
    OFFSET page_index::bigint * page_size LIMIT page_size
$$;

CREATE FUNCTION aspnet_Membership_GetAllUsers("ApplicationName" text, "PageIndex" int, "PageSize" int)
RETURNS TABLE ("UserName" text, "Email" text, "PasswordQuestion" text, "Comment" text, "IsApproved" boolean, "CreateDate" timestamp,
               "LastLoginDate" timestamp, "LastActivityDate" timestamp, "LastPasswordChangedDate" timestamp, "UserId" uuid,
               "IsLockedOut" boolean, "LastLockoutDate" timestamp, "ReturnValue" int)
LANGUAGE sql AS $$ SELECT * FROM users_page(app_id("ApplicationName", false), NULL, NULL, "PageIndex", "PageSize") $$;

CREATE FUNCTION aspnet_Membership_FindUsersByName("PageIndex" int, "PageSize" int, "UserNameToMatch" text, "ApplicationName" text)
RETURNS TABLE ("UserName" text, "Email" text, "PasswordQuestion" text, "Comment" text, "IsApproved" boolean, "CreateDate" timestamp,
               "LastLoginDate" timestamp, "LastActivityDate" timestamp, "LastPasswordChangedDate" timestamp, "UserId" uuid,
               "IsLockedOut" boolean, "LastLockoutDate" timestamp, "ReturnValue" int)
LANGUAGE sql AS $$ SELECT * FROM users_page(app_id("ApplicationName", false), "UserNameToMatch", NULL, "PageIndex", "PageSize") $$;

CREATE FUNCTION aspnet_Membership_FindUsersByEmail("PageIndex" int, "PageSize" int, "EmailToMatch" text, "ApplicationName" text)
RETURNS TABLE ("UserName" text, "Email" text, "PasswordQuestion" text, "Comment" text, "IsApproved" boolean, "CreateDate" timestamp,
               "LastLoginDate" timestamp, "LastActivityDate" timestamp, "LastPasswordChangedDate" timestamp, "UserId" uuid,
               "IsLockedOut" boolean, "LastLockoutDate" timestamp, "ReturnValue" int)
LANGUAGE sql AS $$ SELECT * FROM users_page(app_id("ApplicationName", false), NULL, "EmailToMatch", "PageIndex", "PageSize") $$;

CREATE FUNCTION aspnet_Membership_GetNumberOfUsersOnline("CurrentTimeUtc" text, "ApplicationName" text, "MinutesSinceLastInActive" int, OUT "ReturnVal" int)
LANGUAGE sql AS $$
    SELECT count(*)::int FROM aspnet_Users u JOIN aspnet_Membership m ON m.UserId = u.UserId
     WHERE u.ApplicationId = app_id("ApplicationName", false) AND u.LastActivityDate > utc_now() - make_interval(mins => "MinutesSinceLastInActive")
$$;

-- A wrong password or answer counts against the account, which is locked out after too many within the window.
CREATE FUNCTION count_failure(id uuid, answer boolean, max_attempts int, window_minutes int) RETURNS void LANGUAGE plpgsql AS $$
DECLARE now timestamp := utc_now();
        failures int;
        started timestamp;
BEGIN
    SELECT CASE WHEN answer THEN FailedPasswordAnswerAttemptCount ELSE FailedPasswordAttemptCount END,
           CASE WHEN answer THEN FailedPasswordAnswerAttemptWindowStart ELSE FailedPasswordAttemptWindowStart END
      INTO failures, started FROM aspnet_Membership WHERE UserId = id;
    IF started + make_interval(mins => window_minutes) < now THEN
        failures := 1;
        started := now;
    ELSE
        failures := failures + 1;
    END IF;
    UPDATE aspnet_Membership SET
        FailedPasswordAttemptCount = CASE WHEN answer THEN FailedPasswordAttemptCount ELSE failures END,
        FailedPasswordAttemptWindowStart = CASE WHEN answer THEN FailedPasswordAttemptWindowStart ELSE started END,
        FailedPasswordAnswerAttemptCount = CASE WHEN answer THEN failures ELSE FailedPasswordAnswerAttemptCount END,
        FailedPasswordAnswerAttemptWindowStart = CASE WHEN answer THEN started ELSE FailedPasswordAnswerAttemptWindowStart END,
        IsLockedOut = failures >= max_attempts,
        LastLockoutDate = CASE WHEN failures >= max_attempts THEN now ELSE LastLockoutDate END
     WHERE UserId = id;
END $$;

CREATE FUNCTION aspnet_Membership_GetPasswordWithFormat("ApplicationName" text, "UserName" text, "UpdateLastLoginActivityDate" boolean, "CurrentTimeUtc" timestamp)
RETURNS TABLE ("Password" text, "PasswordFormat" int, "PasswordSalt" text, "FailedPasswordAttemptCount" int, "FailedPasswordAnswerAttemptCount" int,
               "IsApproved" boolean, "LastLoginDate" timestamp, "LastActivityDate" timestamp, "ReturnVal" int)
LANGUAGE plpgsql AS $$
DECLARE id uuid := user_id(app_id("ApplicationName", false), "UserName");
BEGIN
    IF "UpdateLastLoginActivityDate" THEN
        UPDATE aspnet_Users SET LastActivityDate = utc_now() WHERE UserId = id;
        UPDATE aspnet_Membership SET LastLoginDate = utc_now() WHERE UserId = id;
    END IF;
    RETURN QUERY SELECT m.Password, m.PasswordFormat, m.PasswordSalt, m.FailedPasswordAttemptCount, m.FailedPasswordAnswerAttemptCount,
                        m.IsApproved, m.LastLoginDate, u.LastActivityDate, 0
                   FROM aspnet_Users u JOIN aspnet_Membership m ON m.UserId = u.UserId WHERE u.UserId = id AND NOT m.IsLockedOut;
END $$;

CREATE FUNCTION aspnet_Membership_UpdateUserInfo("ApplicationName" text, "UserName" text, "IsPasswordCorrect" boolean, "UpdateLastLoginActivityDate" boolean,
    "MaxInvalidPasswordAttempts" int, "PasswordAttemptWindow" int, "CurrentTimeUtc" timestamp, "LastLoginDate" timestamp, "LastActivityDate" timestamp,
    OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
DECLARE id uuid := user_id(app_id("ApplicationName", false), "UserName");
BEGIN
    IF id IS NULL OR NOT EXISTS (SELECT 1 FROM aspnet_Membership WHERE UserId = id) THEN
        "ReturnVal" := 1;
        RETURN;
    END IF;
    IF (SELECT IsLockedOut FROM aspnet_Membership WHERE UserId = id) THEN
        "ReturnVal" := 99;
        RETURN;
    END IF;
    IF "IsPasswordCorrect" THEN
        UPDATE aspnet_Membership SET FailedPasswordAttemptCount = 0, FailedPasswordAttemptWindowStart = '1754-01-01',
               FailedPasswordAnswerAttemptCount = 0, FailedPasswordAnswerAttemptWindowStart = '1754-01-01',
               LastLoginDate = CASE WHEN "UpdateLastLoginActivityDate" THEN utc_now() ELSE LastLoginDate END
         WHERE UserId = id;
        IF "UpdateLastLoginActivityDate" THEN
            UPDATE aspnet_Users SET LastActivityDate = utc_now() WHERE UserId = id;
        END IF;
    ELSE
        PERFORM count_failure(id, false, "MaxInvalidPasswordAttempts", "PasswordAttemptWindow");
    END IF;
    "ReturnVal" := 0;
END $$;

CREATE FUNCTION aspnet_Membership_GetPassword("ApplicationName" text, "UserName" text, "MaxInvalidPasswordAttempts" int, "PasswordAttemptWindow" int,
    "CurrentTimeUtc" timestamp, "PasswordAnswer" text) RETURNS TABLE ("Password" text, "ReturnVal" int) LANGUAGE plpgsql AS $$
DECLARE id uuid := user_id(app_id("ApplicationName", false), "UserName");
        m aspnet_Membership;
BEGIN
    SELECT * INTO m FROM aspnet_Membership WHERE UserId = id;
    IF m.UserId IS NULL THEN
        RETURN QUERY SELECT NULL::text, 1;
    ELSIF m.IsLockedOut THEN
        RETURN QUERY SELECT NULL::text, 99;
    ELSIF m.PasswordAnswer IS NOT NULL AND m.PasswordAnswer IS DISTINCT FROM "PasswordAnswer" THEN
        PERFORM count_failure(id, true, "MaxInvalidPasswordAttempts", "PasswordAttemptWindow");
        RETURN QUERY SELECT NULL::text, CASE WHEN (SELECT IsLockedOut FROM aspnet_Membership WHERE UserId = id) THEN 99 ELSE 3 END;
    ELSE
        UPDATE aspnet_Membership SET FailedPasswordAnswerAttemptCount = 0 WHERE UserId = id;
        RETURN QUERY SELECT m.Password, 0;
    END IF;
END $$;

CREATE FUNCTION aspnet_Membership_SetPassword("ApplicationName" text, "UserName" text, "NewPassword" text, "PasswordFormat" int, "PasswordSalt" text,
    "CurrentTimeUtc" timestamp, OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
DECLARE id uuid := user_id(app_id("ApplicationName", false), "UserName");
BEGIN
    UPDATE aspnet_Membership SET Password = "NewPassword", PasswordFormat = "PasswordFormat", PasswordSalt = "PasswordSalt",
           LastPasswordChangedDate = utc_now() WHERE UserId = id;
    "ReturnVal" := CASE WHEN FOUND THEN 0 ELSE 1 END;
END $$;

CREATE FUNCTION aspnet_Membership_ResetPassword("ApplicationName" text, "UserName" text, "NewPassword" text, "MaxInvalidPasswordAttempts" int,
    "PasswordAttemptWindow" int, "PasswordSalt" text, "CurrentTimeUtc" timestamp, "PasswordFormat" int, "PasswordAnswer" text,
    OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
DECLARE id uuid := user_id(app_id("ApplicationName", false), "UserName");
        m aspnet_Membership;
BEGIN
    SELECT * INTO m FROM aspnet_Membership WHERE UserId = id;
    IF m.UserId IS NULL THEN
        "ReturnVal" := 1;
    ELSIF m.IsLockedOut THEN
        "ReturnVal" := 99;
    ELSIF "PasswordAnswer" IS NOT NULL AND m.PasswordAnswer IS NOT NULL AND m.PasswordAnswer <> "PasswordAnswer" THEN
        PERFORM count_failure(id, true, "MaxInvalidPasswordAttempts", "PasswordAttemptWindow");
        "ReturnVal" := CASE WHEN (SELECT IsLockedOut FROM aspnet_Membership WHERE UserId = id) THEN 99 ELSE 3 END;
    ELSE
        UPDATE aspnet_Membership SET Password = "NewPassword", PasswordFormat = "PasswordFormat", PasswordSalt = "PasswordSalt",
               LastPasswordChangedDate = utc_now(), FailedPasswordAnswerAttemptCount = 0 WHERE UserId = id;
        "ReturnVal" := 0;
    END IF;
END $$;

CREATE FUNCTION aspnet_Membership_UpdateUser("ApplicationName" text, "UserName" text, "Email" text, "Comment" text, "IsApproved" boolean,
    "LastLoginDate" timestamp, "LastActivityDate" timestamp, "UniqueEmail" boolean, "CurrentTimeUtc" timestamp, OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
DECLARE app uuid := app_id("ApplicationName", false);
        id uuid := user_id(app, "UserName");
BEGIN
    IF id IS NULL OR NOT EXISTS (SELECT 1 FROM aspnet_Membership WHERE UserId = id) THEN
        "ReturnVal" := 1;
        RETURN;
    END IF;
    IF "UniqueEmail" AND EXISTS (SELECT 1 FROM aspnet_Membership WHERE ApplicationId = app AND UserId <> id AND LoweredEmail = lower("Email")) THEN
        "ReturnVal" := 7;
        RETURN;
    END IF;
    UPDATE aspnet_Membership SET Email = "Email", LoweredEmail = lower("Email"), Comment = "Comment", IsApproved = "IsApproved" WHERE UserId = id;
    "ReturnVal" := 0;
END $$;

CREATE FUNCTION aspnet_Membership_UnlockUser("ApplicationName" text, "UserName" text, OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
BEGIN
    UPDATE aspnet_Membership SET IsLockedOut = false, FailedPasswordAttemptCount = 0, FailedPasswordAttemptWindowStart = '1754-01-01',
           FailedPasswordAnswerAttemptCount = 0, FailedPasswordAnswerAttemptWindowStart = '1754-01-01', LastLockoutDate = '1754-01-01'
     WHERE UserId = user_id(app_id("ApplicationName", false), "UserName");
    "ReturnVal" := CASE WHEN FOUND THEN 0 ELSE 1 END;
END $$;

CREATE FUNCTION aspnet_Membership_ChangePasswordQuestionAndAnswer("ApplicationName" text, "UserName" text, "NewPasswordQuestion" text,
    "NewPasswordAnswer" text, OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
BEGIN
    UPDATE aspnet_Membership SET PasswordQuestion = "NewPasswordQuestion", PasswordAnswer = "NewPasswordAnswer"
     WHERE UserId = user_id(app_id("ApplicationName", false), "UserName");
    "ReturnVal" := CASE WHEN FOUND THEN 0 ELSE 1 END;
END $$;

-- TablesToDeleteFrom: 1 membership, 2 roles, 4 profile, 8 web part state (not kept here).
CREATE FUNCTION aspnet_Users_DeleteUser("ApplicationName" text, "UserName" text, "TablesToDeleteFrom" int, OUT "NumTablesDeletedFrom" int, OUT "ReturnVal" int)
LANGUAGE plpgsql AS $$
DECLARE id uuid := user_id(app_id("ApplicationName", false), "UserName");
        n int;
BEGIN
    "NumTablesDeletedFrom" := 0;
    "ReturnVal" := 0;
    IF id IS NULL THEN
        RETURN;
    END IF;
    IF "TablesToDeleteFrom" & 1 <> 0 THEN
        DELETE FROM aspnet_Membership WHERE UserId = id;
        GET DIAGNOSTICS n = ROW_COUNT;
        "NumTablesDeletedFrom" := "NumTablesDeletedFrom" + sign(n)::int;
    END IF;
    IF "TablesToDeleteFrom" & 2 <> 0 THEN
        DELETE FROM aspnet_UsersInRoles WHERE UserId = id;
        GET DIAGNOSTICS n = ROW_COUNT;
        "NumTablesDeletedFrom" := "NumTablesDeletedFrom" + sign(n)::int;
    END IF;
    IF "TablesToDeleteFrom" & 4 <> 0 THEN
        DELETE FROM aspnet_Profile WHERE UserId = id;
        GET DIAGNOSTICS n = ROW_COUNT;
        "NumTablesDeletedFrom" := "NumTablesDeletedFrom" + sign(n)::int;
    END IF;
    IF NOT EXISTS (SELECT 1 FROM aspnet_Membership WHERE UserId = id) AND NOT EXISTS (SELECT 1 FROM aspnet_UsersInRoles WHERE UserId = id)
       AND NOT EXISTS (SELECT 1 FROM aspnet_Profile WHERE UserId = id) THEN
        DELETE FROM aspnet_Users WHERE UserId = id;
        "NumTablesDeletedFrom" := "NumTablesDeletedFrom" + 1;
    END IF;
END $$;

-- Profiles; ProfileAuthOptions: 0 anonymous, 1 authenticated, 2 all. aspnet_Profile_GetProfiles' count of all
-- matches, SQL Server's second result set, is its column "TotalRecords".
CREATE FUNCTION profile_matches(anonymous boolean, options int) RETURNS boolean LANGUAGE sql AS $$
    SELECT options = 2 OR (options = 0 AND anonymous) OR (options = 1 AND NOT anonymous)
$$;

CREATE FUNCTION aspnet_Profile_GetProperties("ApplicationName" text, "UserName" text, "CurrentTimeUtc" timestamp)
RETURNS TABLE ("PropertyNames" text, "PropertyValuesString" text, "PropertyValuesBinary" bytea) LANGUAGE plpgsql AS $$
DECLARE id uuid := user_id(app_id("ApplicationName", false), "UserName");
BEGIN
    UPDATE aspnet_Users SET LastActivityDate = utc_now() WHERE UserId = id;
    RETURN QUERY SELECT p.PropertyNames, p.PropertyValuesString, p.PropertyValuesBinary FROM aspnet_Profile p WHERE p.UserId = id;
END $$;

CREATE FUNCTION aspnet_Profile_SetProperties("ApplicationName" text, "PropertyNames" text, "PropertyValuesString" text, "PropertyValuesBinary" bytea,
    "UserName" text, "IsUserAnonymous" boolean, "CurrentTimeUtc" timestamp, OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
DECLARE id uuid := ensure_user(app_id("ApplicationName", true), "UserName", "IsUserAnonymous");
BEGIN
    UPDATE aspnet_Users SET LastActivityDate = utc_now() WHERE UserId = id;
    INSERT INTO aspnet_Profile VALUES (id, "PropertyNames", "PropertyValuesString", coalesce("PropertyValuesBinary", ''::bytea), utc_now())
        ON CONFLICT (UserId) DO UPDATE SET PropertyNames = EXCLUDED.PropertyNames, PropertyValuesString = EXCLUDED.PropertyValuesString,
                                           PropertyValuesBinary = EXCLUDED.PropertyValuesBinary, LastUpdatedDate = EXCLUDED.LastUpdatedDate;
    "ReturnVal" := 0;
END $$;

CREATE FUNCTION aspnet_Profile_DeleteProfiles("ApplicationName" text, "UserNames" text, OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
DECLARE app uuid := app_id("ApplicationName", false);
BEGIN
    DELETE FROM aspnet_Profile WHERE UserId IN (SELECT user_id(app, u) FROM split_names("UserNames") u);
    GET DIAGNOSTICS "ReturnVal" = ROW_COUNT;
END $$;

CREATE FUNCTION aspnet_Profile_DeleteInactiveProfiles("ApplicationName" text, "ProfileAuthOptions" int, "InactiveSinceDate" timestamp, OUT "ReturnVal" int)
LANGUAGE plpgsql AS $$
BEGIN
    DELETE FROM aspnet_Profile p USING aspnet_Users u
     WHERE p.UserId = u.UserId AND u.ApplicationId = app_id("ApplicationName", false)
       AND u.LastActivityDate <= "InactiveSinceDate" AND profile_matches(u.IsAnonymous, "ProfileAuthOptions");
    GET DIAGNOSTICS "ReturnVal" = ROW_COUNT;
END $$;

CREATE FUNCTION aspnet_Profile_GetProfiles("ApplicationName" text, "ProfileAuthOptions" int, "PageIndex" int, "PageSize" int,
    "UserNameToMatch" text, "InactiveSinceDate" timestamp)
RETURNS TABLE ("UserName" text, "IsAnonymous" boolean, "LastUpdatedDate" timestamp, "LastActivityDate" timestamp, "Size" int, "TotalRecords" int) LANGUAGE sql AS $$
    SELECT u.UserName, u.IsAnonymous, p.LastUpdatedDate, u.LastActivityDate,
           (length(p.PropertyNames) + length(p.PropertyValuesString) + length(p.PropertyValuesBinary))::int, (count(*) OVER ())::int
      FROM aspnet_Users u JOIN aspnet_Profile p ON p.UserId = u.UserId
     WHERE u.ApplicationId = app_id("ApplicationName", false) AND profile_matches(u.IsAnonymous, "ProfileAuthOptions")
       AND ("UserNameToMatch" IS NULL OR u.LoweredUserName LIKE lower("UserNameToMatch"))
       AND ("InactiveSinceDate" IS NULL OR u.LastActivityDate <= "InactiveSinceDate")
     ORDER BY u.UserName
    OFFSET "PageIndex"::bigint * "PageSize" LIMIT "PageSize"
$$;

CREATE FUNCTION aspnet_Profile_GetNumberOfInactiveProfiles("ApplicationName" text, "ProfileAuthOptions" int, "InactiveSinceDate" timestamp)
RETURNS TABLE ("Count" int) LANGUAGE sql AS $$
    SELECT count(*)::int FROM aspnet_Users u JOIN aspnet_Profile p ON p.UserId = u.UserId
     WHERE u.ApplicationId = app_id("ApplicationName", false) AND profile_matches(u.IsAnonymous, "ProfileAuthOptions")
       AND u.LastActivityDate <= "InactiveSinceDate"
$$;
