#!/usr/bin/env bash
# Stand-in for Active Directory: starts a private OpenLDAP slapd on 127.0.0.1:3389 with the AD-like
# schema and the seed accounts, in a fresh state folder (default /tmp/security-slapd).
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
state=${1:-/tmp/security-slapd}
"$stubs/stop-slapd.sh" "$state"
rm -rf "$state"
mkdir -p "$state/data" "$state/config"
sed -e "s|@STATE@|$state|g" -e "s|@STUBS@|$stubs|g" "$stubs/slapd.conf" > "$state/slapd.conf"
slapadd -q -f "$state/slapd.conf" -l "$stubs/seed.ldif"
slaptest -Q -f "$state/slapd.conf" -F "$state/config"
slapd -F "$state/config" -h ldap://127.0.0.1:3389/
for _ in $(seq 50); do
  ldapsearch -x -H ldap://127.0.0.1:3389/ -b dc=example,dc=com -s base >/dev/null 2>&1 && exit 0
  sleep 0.2
done
echo "slapd did not answer on 127.0.0.1:3389" >&2
exit 1
