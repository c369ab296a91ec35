#!/bin/sh
# Stops the test dovecot started by tests/dovecot/start.sh (by its master pid).
DIR=${IMAP_TEST_DIR:-/tmp/bradatro-imap-test}
[ -f "$DIR/run/master.pid" ] && kill "$(cat "$DIR/run/master.pid")"
exit 0
