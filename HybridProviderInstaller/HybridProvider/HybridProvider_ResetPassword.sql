CREATE PROCEDURE dbo.HybridProvider_ResetPassword
    @ApplicationName  nvarchar(256),
    @UserName         nvarchar(256),
    @NewPassword      nvarchar(128),
    @PasswordSalt     nvarchar(128),
    @PasswordFormat   int
AS
BEGIN
    DECLARE @UserId uniqueidentifier

    SELECT @UserId = u.UserId
      FROM dbo.aspnet_Applications a, dbo.aspnet_Users u, dbo.aspnet_Membership m
     WHERE a.LoweredApplicationName = LOWER(@ApplicationName)
       AND u.ApplicationId = a.ApplicationId
       AND u.LoweredUserName = LOWER(@UserName)
       AND m.UserId = u.UserId

    IF (@UserId IS NULL)
        RETURN 1

    UPDATE dbo.aspnet_Membership
       SET Password = @NewPassword,
           PasswordSalt = @PasswordSalt,
           PasswordFormat = @PasswordFormat,
           LastPasswordChangedDate = GETUTCDATE(),
           IsLockedOut = 0,
           FailedPasswordAttemptCount = 0
     WHERE UserId = @UserId

    RETURN 0
END
