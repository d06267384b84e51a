#!/usr/bin/env bash
# Stand-in directory for SolviDor's Ldap client (Certificate/LDAP/Ldap.cs): Debian's OpenLDAP slapd with a
# temporary configuration, serving suffix dc=solvidor,dc=test on ldap://127.0.0.1:PORT/ only. The schema adds
# the attribute the client searches certificates by (eidCertificateSerialNumber). Writers bind as
# cn=admin,dc=solvidor,dc=test with the password given; anyone reads anonymously, as the client does.
# Usage: slapd.sh PORT DIR PASSWORD   (stays in the foreground until ended; DIR is created)
set -euo pipefail
PORT=$1 DIR=$2 PW=$3
mkdir -p "$DIR/db"
cat > "$DIR/slapd.conf" <<CONF
include /etc/ldap/schema/core.schema
attributetype ( 1.3.6.1.4.1.99999.1.1 NAME 'eidCertificateSerialNumber'
  EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 )
objectclass ( 1.3.6.1.4.1.99999.2.1 NAME 'eidCertificate' SUP top STRUCTURAL
  MUST cn MAY ( eidCertificateSerialNumber \$ userCertificate ) )
pidfile $DIR/slapd.pid
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix "dc=solvidor,dc=test"
rootdn "cn=admin,dc=solvidor,dc=test"
rootpw $PW
directory $DIR/db
access to * by * read
CONF
exec /usr/sbin/slapd -d 0 -h "ldap://127.0.0.1:$PORT/" -f "$DIR/slapd.conf"
