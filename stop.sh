#!/usr/bin/env bash
# Stops what start.sh started: the site (nginx and fastcgi-mono-server4), the mail and directory stand-ins.
root=$(cd "$(dirname "$0")" && pwd)
state=${SECURITY_STATE:-/tmp/security}
if [ -f "$state/nginx/nginx.pid" ]; then nginx -c "$state/nginx/nginx.conf" -s stop 2>/dev/null; fi
if [ -f "$state/fastcgi.pid" ]; then kill -- -"$(cat "$state/fastcgi.pid")" 2>/dev/null; rm -f "$state/fastcgi.pid"; fi
if [ -f "$state/mail.pid" ]; then kill "$(cat "$state/mail.pid")" 2>/dev/null; rm -f "$state/mail.pid"; fi
"$root/stubs/ActiveDirectory/stop-slapd.sh"
exit 0
