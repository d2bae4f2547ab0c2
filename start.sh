#!/usr/bin/env bash
# Starts Security on this machine as the installer's Install button does on Windows: the directory
# and database stand-ins, a new stand-in SharePoint farm, C:\HybridProviderSettings.xml, the files
# where the installer copies them, the features installed and activated with stsadm in the
# installer's order, then the site (nginx and fastcgi-mono-server4) at http://127.0.0.1:8080.
# Everything lives in $SECURITY_STATE (default /tmp/security); stop.sh stops it.
# Needs: apt-get install mono-complete slapd ldap-utils postgresql nginx-light mono-fastcgi-server4
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
state=${SECURITY_STATE:-/tmp/security}
export SHAREPOINT_FARM="$state/farm.xml" MONO_IOMAP=all

"$root/stop.sh"
dotnet build "$root/Security.slnx" -nologo -v q
"$root/stubs/ActiveDirectory/start-slapd.sh"
"$root/stubs/SqlServer/create-database.sh" >/dev/null

rm -rf "$state"
mkdir -p "$state/12/bin" "$state/12/TEMPLATE/LAYOUTS/HybridProfiler" "$state/wss/80/bin" "$state/mail" "$state/C:"
cd "$state"

# The settings the installer saves (SharePointInstallationPath: the farm's "12" folder). The profile
# properties' types are named without their assembly: Mono writes the type name into the code it
# generates for the profile as it stands.
cat > "C:/HybridProviderSettings.xml" <<EOF
<HybridProviderSettings>
  <ServerURL>http://127.0.0.1:8080</ServerURL>
  <MinRequiredPasswordLength>7</MinRequiredPasswordLength>
  <MinRequiredNonAlphanumericCharacters>1</MinRequiredNonAlphanumericCharacters>
  <EnablePasswordRetrieval>false</EnablePasswordRetrieval>
  <EnablePasswordReset>true</EnablePasswordReset>
  <RequiresUniqueEmail>true</RequiresUniqueEmail>
  <RequiresQuestionAndAnswer>true</RequiresQuestionAndAnswer>
  <PasswordStrengthRegularExpression />
  <ADDomain />
  <ADUsername>cn=svc-sharepoint,dc=example,dc=com</ADUsername>
  <ADPassword>svc-sharepoint-Pass1!</ADPassword>
  <SQLConnectionString>Host=127.0.0.1;Port=5432;Database=aspnetdb;Username=hybrid;Password=hybrid-Pass1!;Search Path=dbo</SQLConnectionString>
  <SQLProviderName>SqlServerStandIn</SQLProviderName>
  <ADConnectionString>LDAP://127.0.0.1:3389/DC=example,DC=com</ADConnectionString>
  <InstallHybridProfiler>true</InstallHybridProfiler>
  <ProfileProperties>
    <HybridProperty><Id>5b0c1e57-7a55-4bd7-9a51-2b1e0d0c0001</Id><Name>DisplayName</Name><TypeName>Catalyst.SharePoint.Controls.StringControl</TypeName><DisplayName>Display Name</DisplayName><IsRequired>true</IsRequired><IsSQL>true</IsSQL></HybridProperty>
    <HybridProperty><Id>5b0c1e57-7a55-4bd7-9a51-2b1e0d0c0002</Id><Name>Email</Name><TypeName>Catalyst.SharePoint.Controls.EmailControl</TypeName><IsRequired>true</IsRequired><IsSQL>true</IsSQL></HybridProperty>
    <HybridProperty><Id>5b0c1e57-7a55-4bd7-9a51-2b1e0d0c0003</Id><Name>Picture</Name><TypeName>Catalyst.SharePoint.Controls.PictureControl</TypeName><IsRequired>false</IsRequired><ServiceURL>/_layouts/HybridProfiler/PictureControl.asmx</ServiceURL><IsSQL>true</IsSQL></HybridProperty>
    <HybridProperty><Id>5b0c1e57-7a55-4bd7-9a51-2b1e0d0c0004</Id><Name>telephoneNumber</Name><TypeName>Catalyst.SharePoint.Controls.StringControl</TypeName><DisplayName>Telephone</DisplayName><IsRequired>false</IsRequired><IsSQL>false</IsSQL></HybridProperty>
  </ProfileProperties>
  <SharePointInstallationPath>$state/12</SharePointInstallationPath>
</HybridProviderSettings>
EOF

# The files the installer copies: feature definitions, pages, and the assemblies it puts in the
# GAC, which on this machine are the farm's 12/bin (for stsadm) and the site's bin.
installer="$root/HybridProviderInstaller/bin/Debug"
for feature in HybridProvider HybridRoller AJAXInstaller HybridProfiler; do
  mkdir -p "12/TEMPLATE/FEATURES/$feature"
  cp "$installer/$feature/Feature.xml" "12/TEMPLATE/FEATURES/$feature/"
done
cp "$installer/HybridProvider/UserLogin.aspx" wss/80/
cp "$installer"/HybridProfiler/*.as?x 12/TEMPLATE/LAYOUTS/HybridProfiler/
cp "$root/Catalyst.SharePoint.Web/src/TestHarness.aspx" 12/TEMPLATE/LAYOUTS/HybridProfiler/
cp "$installer"/*.dll 12/bin/
cp "$root"/stubs/stsadm/bin/Debug/stsadm.exe 12/bin/
for bin in "$installer" "$root/Catalyst.SharePoint.WebParts/bin/Debug" "$root/stubs/SqlServer/bin/Debug"; do
  cp "$bin"/*.dll wss/80/bin/
done

for feature in HybridProvider HybridRoller AJAXInstaller HybridProfiler; do
  mono 12/bin/stsadm.exe -o installfeature -filename "$feature\\Feature.xml" -force
  mono 12/bin/stsadm.exe -o activatefeature -filename "$feature\\Feature.xml" -url "http://127.0.0.1:8080"
done

# The site collection's administrator: the directory account bwhite.
mono 12/bin/stsadm.exe -o siteowner -url "http://127.0.0.1:8080" -ownerlogin "HybridProvider:bwhite"

# The site: SharePoint serves _layouts from TEMPLATE\LAYOUTS in every web application; the web
# parts' pages and user controls stand in a folder of their own.
ln -s "$state/12/TEMPLATE/LAYOUTS" wss/80/_layouts
mkdir -p wss/80/WebParts/UserControls
cp "$root"/Catalyst.SharePoint.WebParts/src/*.aspx wss/80/WebParts/
cp "$root"/Catalyst.SharePoint.WebParts/src/UserControls/*.ascx wss/80/WebParts/UserControls/
cp "$root/Catalyst.SharePoint.WebParts/ForgotPasswordBody.txt" "$root/stubs/SharePoint/default.aspx" wss/80/
# Settings of this site that no feature writes: the database stand-in's provider, the web parts'
# settings, mail (to the mail server stand-in, which keeps it in the pickup folder), and sign-in for everything but the sign-in pages.
perl -0pi -e 's|</appSettings>|<add key="SiteNamesToIgnore" value="" /><add key="GroupNamesToIgnore" value="Everyone;Clients;Employees" /><add key="ClientTemplate" value="DEFAULT" /><add key="ProjectTemplate" value="DEFAULT" /></appSettings>|' wss/80/web.config
perl -0pi -e 's|<system.web>|<system.web><authorization><deny users="?" /></authorization>|' wss/80/web.config
perl -0pi -e "s|</configuration>|<system.data><DbProviderFactories><remove invariant=\"SqlServerStandIn\" /><add name=\"SQL Server stand-in\" invariant=\"SqlServerStandIn\" description=\"Npgsql for the ASP.NET SQL providers\" type=\"SqlServerStandIn.ProviderFactory, SqlServerStandIn\" /></DbProviderFactories></system.data><system.net><mailSettings><smtp from=\"webadmin\@portal.example\"><network host=\"127.0.0.1\" port=\"2525\" /></smtp></mailSettings></system.net><location path=\"WebParts/UserLogin.aspx\"><system.web><authorization><allow users=\"*\" /></authorization></system.web></location><location path=\"ScriptResource.axd\"><system.web><authorization><allow users=\"*\" /></authorization></system.web></location><location path=\"WebResource.axd\"><system.web><authorization><allow users=\"*\" /></authorization></system.web></location></configuration>|" wss/80/web.config

mkdir -p nginx
cat > nginx/nginx.conf <<EOF
user root;
daemon on;
pid $state/nginx/nginx.pid;
error_log $state/nginx/error.log;
events {}
http {
    access_log $state/nginx/access.log;
    client_body_temp_path $state/nginx/body;
    fastcgi_temp_path $state/nginx/fastcgi;
    server {
        listen 127.0.0.1:8080;
        root $state/wss/80;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
EOF
nohup python3 "$root/stubs/Mail/smtp-pickup.py" "$state/mail" 2525 > mail.log 2>&1 &
echo $! > mail.pid
# fastcgi-mono-server4 runs from a copy whose configuration keeps the process alive when a thread
# fails: Mono's LDAP client throws on a background thread when a connection closes under it.
mkdir -p fastcgi
cp /usr/lib/mono/4.5/fastcgi-mono-server4.exe fastcgi/
cat > fastcgi/fastcgi-mono-server4.exe.config <<EOF
<?xml version="1.0" encoding="utf-8"?>
<configuration>
  <dllmap dll="fpm_helper" target="libfpm_helper.so" />
  <runtime><legacyUnhandledExceptionPolicy enabled="1" /></runtime>
</configuration>
EOF
# Mono 6.8 now and then crashes in a thread abort (Response.Redirect): like IIS with a failed worker
# process, the loop starts the server again.
setsid nohup bash -c 'while :; do mono fastcgi/fastcgi-mono-server4.exe /applications=/:"$0/wss/80/" /socket=tcp:127.0.0.1:9000; sleep 0.2; done' "$state" >> fastcgi.log 2>&1 &
echo $! > fastcgi.pid
nginx -c "$state/nginx/nginx.conf"
for _ in $(seq 120); do
  [ "$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/UserLogin.aspx)" = 200 ] && break
  sleep 0.5
done
echo "Security is at http://127.0.0.1:8080/ (sign in: http://127.0.0.1:8080/UserLogin.aspx)"
echo "  user info:      http://127.0.0.1:8080/_layouts/HybridProfiler/UserInfo.aspx?ID=<site user id>&Source=/"
echo "  web parts:      http://127.0.0.1:8080/WebParts/TestHarness.aspx?Control=<CreateUser|ResetPassword|...>"
echo "  mail pickup:    $state/mail"
