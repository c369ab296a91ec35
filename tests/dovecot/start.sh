#!/bin/bash
# Starts Debian's dovecot (package dovecot-imapd) as the IMAP test host of the IMAP data source:
# plain IMAP on 127.0.0.1:${IMAP_TEST_PORT:-10143}, one user "test" with password "secret",
# maildirs under ${IMAP_TEST_DIR:-/tmp/bradatro-imap-test}. Needs root (dovecot drops to its own user).
# Stop it with tests/dovecot/stop.sh.
set -e
DIR=${IMAP_TEST_DIR:-/tmp/bradatro-imap-test}
PORT=${IMAP_TEST_PORT:-10143}
if (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; then echo "127.0.0.1:$PORT already listening"; exit 0; fi
MAILUID=$(id -u dovecot)
MAILGID=$(id -g dovecot)

mkdir -p "$DIR/run" "$DIR/mail"
chown "$MAILUID:$MAILGID" "$DIR/mail"
echo 'test:{PLAIN}secret' > "$DIR/users"
cat > "$DIR/dovecot.conf" <<CONF
base_dir = $DIR/run
log_path = $DIR/dovecot.log
protocols = imap
listen = 127.0.0.1
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
first_valid_uid = $MAILUID
mail_location = maildir:$DIR/mail/%u
passdb {
  driver = passwd-file
  args = scheme=PLAIN username_format=%u $DIR/users
}
userdb {
  driver = static
  args = uid=$MAILUID gid=$MAILGID home=$DIR/mail/%u
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $PORT
  }
  inet_listener imaps {
    port = 0
  }
}
CONF

dovecot -c "$DIR/dovecot.conf"
i=0
until (exec 3<>/dev/tcp/127.0.0.1/$PORT) 2>/dev/null; do
  i=$((i + 1)); [ $i -lt 50 ] || { echo "dovecot did not start, see $DIR/dovecot.log" >&2; exit 1; }
  sleep 0.1
done
echo "dovecot listening on 127.0.0.1:$PORT (user test/secret, master pid $(cat "$DIR/run/master.pid"))"
