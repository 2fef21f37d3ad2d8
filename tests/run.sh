#!/usr/bin/env bash
# Builds, then starts on 127.0.0.1 in a temp folder Dovecot (POP3 on 11110, POP3S on 11995) and the
# Unfuddle stand-in (port 18080, user desk, password secret), and runs the tests against them.
set -eu
cd "$(dirname "$0")/.."
dotnet build tests
export TEST_DIR=$(mktemp -d)
# Mono's trust store for the test certificate is in the temp folder too.
export XDG_CONFIG_HOME=$TEST_DIR
trap 'kill $(cat $TEST_DIR/*.pid) || true; rm -rf $TEST_DIR' EXIT
chmod 755 $TEST_DIR
mkdir -p $TEST_DIR/mail/cur $TEST_DIR/mail/new $TEST_DIR/mail/tmp
chown -R nobody:nogroup $TEST_DIR/mail
echo 'desk:{PLAIN}secret' > $TEST_DIR/passwd
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout $TEST_DIR/key.pem -out $TEST_DIR/cert.pem 2> /dev/null
cert-sync --user $TEST_DIR/cert.pem > /dev/null
sed "s|@DIR@|$TEST_DIR|g" tests/dovecot.conf > $TEST_DIR/dovecot.conf
dovecot -F -c $TEST_DIR/dovecot.conf & echo $! > $TEST_DIR/dovecot.pid
python3 stubs/unfuddle.py 18080 desk secret > $TEST_DIR/tickets.txt 2> $TEST_DIR/unfuddle.log & echo $! > $TEST_DIR/unfuddle.pid
sleep 1
MONO_IOMAP=all http_proxy=http://127.0.0.1:18080 dotnet test tests --no-build
