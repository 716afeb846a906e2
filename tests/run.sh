#!/bin/bash
# Builds the solution, provisions and starts a throwaway Samba AD DC (TEST.LOCAL) on loopback as the
# directory the requests run against, seeds it, runs every test under Mono and stops the directory.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build Security.sln

D=$(mktemp -d /tmp/ad.XXXXXX)
PASSWORD='Passw0rd!x'
: > $D/empty.conf
samba-tool domain provision -s $D/empty.conf --use-rfc2307 --realm=TEST.LOCAL --domain=TEST --server-role=dc \
  --dns-backend=NONE --adminpass="$PASSWORD" --host-name=dc1 --targetdir=$D/samba \
  --option="interfaces = lo" --option="bind interfaces only = yes" --option="log file = $D/samba/log.%m" > $D/provision.log 2>&1
CONF=$D/samba/etc/smb.conf
mkdir -p $D/samba/run
sed -i '/server services = /d' $CONF
sed -i "/^\[global\]/a\\\\tldap server require strong auth = no\n\tserver services = ldap, kdc\n\tpid directory = $D/samba/run\n\tncalrpc dir = $D/samba/run\n\twinbindd socket directory = $D/samba/run\n\tntp signd socket directory = $D/samba/run" $CONF
samba -i -s $CONF > $D/samba.log 2>&1 &
SAMBA=$!
# samba leads its own process group; its workers outlive it briefly and still write under $D.
trap 'kill -TERM $SAMBA; wait $SAMBA || true; while pgrep -g $SAMBA > /dev/null; do sleep 0.2; done; rm -rf $D' EXIT
for i in $(seq 60); do
  ldapsearch -x -H ldap://localhost -D Administrator@TEST.LOCAL -w "$PASSWORD" -b DC=test,DC=local -s base > /dev/null 2>&1 && break
  sleep 0.5
done

AD="-s $CONF -H ldap://localhost -U Administrator --password=$PASSWORD"
samba-tool ou add OU=Staff $AD 2> /dev/null
samba-tool group add Team $AD 2> /dev/null
samba-tool user create alice 'Passw0rd!a1' --mail-address=alice@test.local --department=Sales --userou=OU=Staff $AD 2> /dev/null
samba-tool user create bob 'Passw0rd!b1' --mail-address=bob@test.local $AD 2> /dev/null
samba-tool group addmembers Team alice $AD 2> /dev/null
guid() { samba-tool user show $1 --attributes=objectGUID $AD 2> /dev/null | sed -n 's/^objectGUID: //p'; }
export AD_ALICE_GUID=$(guid alice) AD_BOB_GUID=$(guid bob)

# Mono itself now and then aborts the test host, or leaves a request waiting, when its LDAP client
# races its reader thread; a test host that crashed or hung 3 minutes ends "Test Run Aborted", and only
# then are the tests run again. The directory tests hold on a second run against the same directory.
for attempt in 1 2 3; do
  if dotnet test Security.sln --no-build --blame-hang-timeout 3m --blame-hang-dump-type none \
      --logger "console;verbosity=normal" 2>&1 | tee $D/test.log; then exit 0; fi
  grep -q "Test Run Aborted" $D/test.log || exit 1
  echo "Mono aborted the test host; running the tests again"
done
exit 1
