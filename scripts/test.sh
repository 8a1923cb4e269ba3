#!/usr/bin/env bash
# Builds the solution and runs its tests on a clean machine. The storage tests need PostgreSQL: installs Debian's
# `postgresql` when missing, starts a throw-away cluster on 127.0.0.1 (a fresh data folder and its own port; one already
# running there is reused), and stops the cluster it started at the end.
# The AD tests need a domain controller: installs Debian's `samba` (and libldap for System.DirectoryServices.Protocols)
# when missing, provisions a throw-away Samba AD DC into a fresh folder (LDAP on 127.0.0.1:389, KDC on :88, the dom* attributes added
# to the schema, test users, OUs and groups), and stops it at the end.
set -euo pipefail
cd "$(dirname "$0")/.."
export PATH=/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin:$PATH

PG_PORT=${PG_PORT:-55432}
PG_DIR=${PG_DIR:-/tmp/telrerex-tests-pg}
export TELREREX_TEST_DB_HOST=127.0.0.1 TELREREX_TEST_DB_PORT=$PG_PORT TELREREX_TEST_DB_USER=telrerex TELREREX_TEST_DB_PASSWORD=telrerex
AD_DIR=${AD_DIR:-/tmp/telrerex-tests-ad}
AD_BASE='DC=test,DC=local' AD_PASSWORD='Passw0rd!x'
export TELREREX_TEST_AD_HOST=127.0.0.1 TELREREX_TEST_AD_PORT=389 TELREREX_TEST_AD_DOMAIN=TEST TELREREX_TEST_AD_BASE=$AD_BASE
export TELREREX_TEST_AD_USER=Administrator TELREREX_TEST_AD_PASSWORD=$AD_PASSWORD

stop_ad() {
    local pid
    pid=$(cat "$AD_DIR/run/samba.pid" 2>/dev/null) || return 0
    if as_root kill -TERM "$pid" 2>/dev/null; then while as_root kill -0 "$pid" 2>/dev/null; do sleep 0.1; done; fi
    rm -f "$AD_DIR/run/samba.pid"
}
trap stop_ad EXIT

PG_FRESH=1
source scripts/pg.sh
if [ -n "$PG_STARTED" ]; then trap 'stop_ad; pg_stop' EXIT; fi

# Samba AD DC (a DC left by an interrupted run from the same folder is stopped first)
AD_PKGS="samba samba-ad-provision samba-dsdb-modules samba-vfs-modules ldap-utils openssl libldap-2.5-0"
if [ "$(dpkg-query -W -f='${Status}\n' $AD_PKGS 2>/dev/null | grep -c ' installed$')" != 7 ]; then
    made_policy= # keep samba's postinst from starting its services with /etc/samba/smb.conf
    if [ ! -e /usr/sbin/policy-rc.d ]; then
        printf '#!/bin/sh\nexit 101\n' | as_root tee /usr/sbin/policy-rc.d >/dev/null; as_root chmod 755 /usr/sbin/policy-rc.d; made_policy=1
    fi
    as_root apt-get update
    as_root env DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $AD_PKGS
    if [ -n "$made_policy" ]; then as_root rm -f /usr/sbin/policy-rc.d; fi
fi
stop_ad
if ldapsearch -x -H ldap://127.0.0.1:389 -b '' -s base >/dev/null 2>&1; then echo "127.0.0.1:389 is taken by another LDAP server" >&2; exit 1; fi
as_root rm -rf "$AD_DIR"
as_root mkdir -p "$AD_DIR/run" "$AD_DIR/log"
as_root samba-tool domain provision --realm=TEST.LOCAL --domain=TEST --server-role=dc --dns-backend=NONE --host-name=DC1 \
    --adminpass="$AD_PASSWORD" --targetdir="$AD_DIR" --option="interfaces=127.0.0.1" --option="bind interfaces only=yes" \
    --option="server services=ldap kdc" --option="pid directory=$AD_DIR/run" --option="ncalrpc dir=$AD_DIR/run/ncalrpc" \
    --option="winbindd socket directory=$AD_DIR/run/winbindd" --option="ntp signd socket directory=$AD_DIR/run/ntp_signd" \
    --option="log file=$AD_DIR/log/log.%m" >"$AD_DIR/log/provision.log" 2>&1 || { tail -20 "$AD_DIR/log/provision.log"; exit 1; }
# schema extension over LDAP, and a ready TLS key (for 127.0.0.1: simple binds need StartTLS, as the DC's default asks)
# and DH params (else every start spends seconds making them); the tests trust its certificate through LDAPTLS_CACERT
TLS=$AD_DIR/private/tls
as_root mkdir -p "$TLS"
as_root openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:prime256v1 -nodes -days 3650 -keyout "$TLS/key.pem" \
    -out "$TLS/cert.pem" -subj /CN=localhost -addext subjectAltName=IP:127.0.0.1,DNS:localhost 2>/dev/null
as_root cp "$TLS/cert.pem" "$TLS/ca.pem"
as_root install -m 644 "$TLS/cert.pem" "$AD_DIR/ca.pem"
export LDAPTLS_CACERT=$AD_DIR/ca.pem
as_root openssl genpkey -genparam -algorithm DH -pkeyopt group:ffdhe2048 -out "$TLS/dh.pem"
for option in 'dsdb:schema update allowed = true' "tls dh params file = $TLS/dh.pem"; do
    as_root sed -i "/^\[global\]/a\\	$option" "$AD_DIR/etc/smb.conf"
done
as_root samba -M single -s "$AD_DIR/etc/smb.conf" </dev/null >"$AD_DIR/log/samba.out" 2>&1 # a daemon: its pid in run/samba.pid
AD=(-x -ZZ -H ldap://127.0.0.1:389 -D "Administrator@TEST.LOCAL" -w "$AD_PASSWORD")
for _ in $(seq 1 300); do ldapsearch "${AD[@]}" -b '' -s base >/dev/null 2>&1 && break; sleep 0.1; done

# the attributes AdUsersRepository keeps on users and groups (JSON or text, multi-valued), allowed on both
SCHEMA="CN=Schema,CN=Configuration,$AD_BASE" n=0 ldif= may=
for attribute in domPermission domAnalyticsPermission domProfile domUseAuth domSubjectProperties; do
    n=$((n + 1))
    ldif+="dn: CN=$attribute,$SCHEMA
objectClass: attributeSchema
lDAPDisplayName: $attribute
attributeID: 1.2.840.113556.1.8000.2554.47101.$n
attributeSyntax: 2.5.5.12
oMSyntax: 64
isSingleValued: FALSE

"
    may+="mayContain: $attribute
"
done
ldapadd "${AD[@]}" <<<"$ldif" >/dev/null
ldapmodify "${AD[@]}" >/dev/null <<<"dn:
changetype: modify
add: schemaUpdateNow
schemaUpdateNow: 1
-

dn: CN=User,$SCHEMA
changetype: modify
add: mayContain
$may-

dn: CN=Group,$SCHEMA
changetype: modify
add: mayContain
$may-

dn:
changetype: modify
add: schemaUpdateNow
schemaUpdateNow: 1
-"

# OU=TestUsers: alice and carol, OU=Night with bob; groups Guards (alice, bob, group Seniors) and Seniors (alice)
ST=(-s "$AD_DIR/etc/smb.conf" -H ldap://127.0.0.1:389 -U "Administrator%$AD_PASSWORD")
as_root samba-tool ou add OU=TestUsers "${ST[@]}" >/dev/null
as_root samba-tool ou add OU=Night,OU=TestUsers "${ST[@]}" >/dev/null
as_root samba-tool user create alice 'Alic3Pass!x' --userou=OU=TestUsers "${ST[@]}" >/dev/null
as_root samba-tool user create carol 'Car0lPass!x' --userou=OU=TestUsers "${ST[@]}" >/dev/null
as_root samba-tool user create bob 'B0bPass!xy' --userou=OU=Night,OU=TestUsers "${ST[@]}" >/dev/null
as_root samba-tool group add Guards --groupou=OU=TestUsers "${ST[@]}" >/dev/null
as_root samba-tool group add Seniors --groupou=OU=TestUsers "${ST[@]}" >/dev/null
as_root samba-tool group addmembers Guards alice,bob,Seniors "${ST[@]}" >/dev/null
as_root samba-tool group addmembers Seniors alice "${ST[@]}" >/dev/null
# Kerberos (the KDC on 127.0.0.1:88) for Negotiate: the service principal HTTP/localhost on an account of its own, its
# keytab for the program, and a krb5.conf naming the KDC (the settings reach the tests as KRB5_CONFIG and KRB5_KTNAME)
as_root samba-tool user create dms 'Dm5ServicePass!x' "${ST[@]}" >/dev/null
as_root samba-tool spn add HTTP/localhost dms -s "$AD_DIR/etc/smb.conf" >/dev/null
as_root samba-tool domain exportkeytab "$AD_DIR/http.keytab" --principal=HTTP/localhost -s "$AD_DIR/etc/smb.conf" >/dev/null
as_root chmod 644 "$AD_DIR/http.keytab"
printf '[libdefaults]\n default_realm = TEST.LOCAL\n dns_lookup_kdc = false\n rdns = false\n dns_canonicalize_hostname = false\n[realms]\n TEST.LOCAL = {\n  kdc = 127.0.0.1\n }\n' \
    | as_root tee "$AD_DIR/krb5.conf" >/dev/null
export KRB5_CONFIG=$AD_DIR/krb5.conf KRB5_KTNAME=FILE:$AD_DIR/http.keytab

dotnet test tests/Backend.Tests/Backend.Tests.csproj
