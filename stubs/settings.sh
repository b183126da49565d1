#!/usr/bin/env bash
# Settings stand-in: writes the registry values that the product's installer would write on
# Windows, into Mono's file registry (HKLM lives under /etc/mono/registry/LocalMachine), with
# paths into this checkout, then (re)starts the SQL Server stand-in (stubs/SqlServer) unless
# --no-server is given. It writes one machine's settings; for a Global Edition with a Global and a
# Regional server on this machine, give each its own SP_SQL_HOST and SP_STATE_DIR. Settings
# (environment):
#   SP_SQL_HOST     the host name the programs use for the SQL Server (default: localhost); each
#                   host name is a server of its own in the stand-in, so it must resolve to one of
#                   the stand-in's addresses (Mono resolves this machine's own name to its network
#                   address, so for a second server use another, such as 127.0.0.1)
#   SP_SQL_ADDRESS  the loopback addresses the stand-in listens on, separated by commas (default:
#                   127.0.0.1); the first one is where the programs look for SQL Servers
#   SP_SQL_PORT     its TCP port (default: 14330); UDP 1434 answers instance lookups
#   SP_SA_PASSWORD  sa's password (default: the password the programs' code starts with)
#   SP_STATE_DIR    where databases and logs go (default: <checkout>/run)
#   SP_SQL_DATA     where the stand-in keeps its servers (default: <checkout>/run/sqlserver)
#   SP_SERVICE_ACCOUNT  the domain account the SQL Server services run as (default: SPDOMAIN\sqlservice)
#   SP_GLOBAL_SQL_HOST  on a Regional server's machine, the host of its Global server (the wizard
#                   writes it there after a Regional create; the library's replication upkeep reads it)
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
SP_SQL_HOST=${SP_SQL_HOST:-localhost}
SP_SQL_ADDRESS=${SP_SQL_ADDRESS:-127.0.0.1}
SP_SQL_PORT=${SP_SQL_PORT:-14330}
SP_SA_PASSWORD=${SP_SA_PASSWORD:-<DB_PASSWORD>}
SP_STATE_DIR=${SP_STATE_DIR:-$ROOT/run}
SP_SQL_DATA=${SP_SQL_DATA:-$ROOT/run/sqlserver}
SP_SERVICE_ACCOUNT=${SP_SERVICE_ACCOUNT:-SPDOMAIN\\sqlservice}
REGISTRY=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine

# regkey 'KEY\PATH' name value [name value ...]: writes the values of one key; a value written
# as int:N is a DWORD, any other a string.
regkey() {
	local dir="$REGISTRY/$(printf '%s' "$1" | tr '\\' '/' | tr '[:upper:]' '[:lower:]')"
	shift
	mkdir -p "$dir"
	{
		echo "<values>"
		while [ $# -gt 1 ]; do
			case "$2" in
				int:*) printf '<value name="%s"\ntype="int">%s</value>\n' "$(xmlesc "$1")" "${2#int:}" ;;
				*) printf '<value name="%s"\ntype="string">%s</value>\n' "$(xmlesc "$1")" "$(xmlesc "$2")" ;;
			esac
			shift 2
		done
		echo "</values>"
	} > "$dir/values.xml"
}
xmlesc() { printf '%s' "$1" | sed -e 's/&/\&amp;/g' -e 's/</\&lt;/g' -e 's/>/\&gt;/g' -e 's/"/\&quot;/g'; }

mkdir -p "$SP_STATE_DIR/data" "$SP_STATE_DIR/logs" "$SP_STATE_DIR/video" "$SP_STATE_DIR/cdwriter"
SCRIPTS="$ROOT/IxreRix/Database"
PRODUCT='SOFTWARE\GE Lorreria\Secure Perfect'

regkey "$PRODUCT\\Database\\ComputersName" 1 "$SP_SQL_HOST\\SPSQL" ${SP_GLOBAL_SQL_HOST:+GlobalDatabaseServer "$SP_GLOBAL_SQL_HOST\\SPSQL"}
regkey "$PRODUCT\\Database" DefaultUser sa DefaultUserPassword "$SP_SA_PASSWORD"
# Where the server-type page's list of SQL Servers asks (SQL Server Resolution Protocol).
regkey "$PRODUCT\\Configuration" Alias 0 "SQL Server Browse Address" "${SP_SQL_ADDRESS%%,*}"
regkey "$PRODUCT\\Misc" DiagLightFile int:1
regkey "$PRODUCT\\Configuration\\Paths" \
	"Script Path" "$SCRIPTS/Scripts30" \
	"Script31 Path" "$SCRIPTS/Scripts31" \
	"Script40Path" "$SCRIPTS/Scripts40" \
	"Script50Path" "$SCRIPTS/Scripts50" \
	"Script60Path" "$SCRIPTS/Scripts60" \
	"Script61Path" "$SCRIPTS/Scripts61" \
	"Script611Path" "$SCRIPTS/Scripts611" \
	"DLL Path" "$SP_STATE_DIR/dll/" \
	"Database Path" "$SP_STATE_DIR/data" \
	"Transaction Log Path" "$SP_STATE_DIR/data" \
	"Main Path" "$ROOT/DatabaseIntegrity/DatabaseIntegrity/CopyXMLSchema/" \
	"DiagnosticLog" "$SP_STATE_DIR/logs" \
	"Video Path" "$SP_STATE_DIR/video"
# The accounts the SQL Server services run as, where Windows keeps them (read by stubs/Helpers).
for service in 'MSSQL$SPSQL' 'SQLAgent$SPSQL'; do
	regkey "SYSTEM\\CurrentControlSet\\Services\\$service" ObjectName "$SP_SERVICE_ACCOUNT"
done
# The CD writer stand-in (stubs/Interop/Management.cs): a folder the recording copies onto.
regkey 'SOFTWARE\CD Writer stand-in' Drive "$SP_STATE_DIR/cdwriter"
echo "Settings written under $REGISTRY for the SQL Server at $SP_SQL_HOST\\SPSQL."

if [ "${1:-}" != "--no-server" ]; then
	# A stand-in already serving this port makes way for the new one, which serves the same
	# servers (SP_SQL_DATA) and the new settings' ones.
	pkill -f "SqlServer.exe --address [^ ]* --port $SP_SQL_PORT " && sleep 1 || true
	nohup mono "$ROOT/stubs/SqlServer/bin/Debug/SqlServer.exe" --address "$SP_SQL_ADDRESS" --port "$SP_SQL_PORT" \
		--instance SPSQL --data "$SP_SQL_DATA" --sa-password "$SP_SA_PASSWORD" \
		> "$SP_STATE_DIR/logs/sqlserver.log" 2>&1 &
	for _ in $(seq 1 50); do
		grep -q listening "$SP_STATE_DIR/logs/sqlserver.log" && break
		sleep 0.2
	done
	cat "$SP_STATE_DIR/logs/sqlserver.log"
fi
