#!/usr/bin/env bash
# Stand-in for Active Directory: stops the private slapd that start-slapd.sh started, by its PID.
state=${1:-/tmp/security-slapd}
if [ -f "$state/slapd.pid" ]; then
  kill "$(cat "$state/slapd.pid")" 2>/dev/null || true
  for _ in $(seq 50); do [ -f "$state/slapd.pid" ] || break; sleep 0.1; done
fi
