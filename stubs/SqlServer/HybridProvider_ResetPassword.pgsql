-- Stand-in for SQL Server: the PostgreSQL twin of the installer's HybridProvider_ResetPassword procedure
-- (HybridProvider_ResetPassword.sql): sets a user's password without the old one.
CREATE OR REPLACE FUNCTION dbo.HybridProvider_ResetPassword("ApplicationName" text, "UserName" text, "NewPassword" text, "PasswordSalt" text,
    "PasswordFormat" int, OUT "ReturnVal" int) LANGUAGE plpgsql AS $$
BEGIN
    UPDATE dbo.aspnet_Membership SET Password = "NewPassword", PasswordSalt = "PasswordSalt", PasswordFormat = "PasswordFormat",
           LastPasswordChangedDate = dbo.utc_now(), IsLockedOut = false, FailedPasswordAttemptCount = 0
     WHERE UserId = dbo.user_id(dbo.app_id("ApplicationName", false), "UserName");
    "ReturnVal" := CASE WHEN FOUND THEN 0 ELSE 1 END;
END $$;
