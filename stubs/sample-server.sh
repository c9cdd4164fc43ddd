#!/usr/bin/env bash
# Lays out a sample application server from the stand-ins in a fresh temp folder and runs the example
# on it: a Mono registry with an OpenEdge install and an ODBC DSN, a DLC whose ubroker.properties holds
# a Progress AppServer and a SQL Server one, their param files, the OpenEdge client stand-in as
# bin/_progres.exe and bin/prowin32.exe, and the SQL Server stand-in on a free loopback port.
set -euo pipefail
cd "$(dirname "$0")/.."
for project in example stubs/OpenEdge stubs/SqlServer; do
    dotnet build "$project" -nologo -v q >/dev/null
done

root=$(mktemp -d)
export MONO_IOMAP=all MONO_REGISTRY_PATH="$root/registry" DLC="$root/dlc"
mkdir -p "$DLC/bin" "$DLC/properties"
cp stubs/OpenEdge/bin/Debug/net48/OpenEdgeClient.exe "$DLC/bin/_progres.exe"
cp stubs/OpenEdge/bin/Debug/net48/OpenEdgeClient.exe "$DLC/bin/prowin32.exe"

echo "MfgSys Company Name nvarchar" > "$root/catalog.txt"
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 0 "$root/catalog.txt" > "$root/sqlserver.log" &
sqlserver=$!
trap 'kill $sqlserver; rm -rf "$root"' EXIT
until grep -q Listening "$root/sqlserver.log"; do kill -0 $sqlserver; sleep 0.2; done
port=$(sed -n 's/.*:\([0-9]*\)$/\1/p' "$root/sqlserver.log")

registry="Microsoft.Win32.Registry.LocalMachine"
csharp -e "var install = $registry.CreateSubKey(@\"SOFTWARE\PSC\Progress\11.7\");
install.SetValue(\"installpath\", \"$DLC\"); install.Close();
var dsn = $registry.CreateSubKey(@\"SOFTWARE\ODBC\ODBC.INI\MfgSys\");
dsn.SetValue(\"Server\", \"localhost,$port\"); dsn.SetValue(\"Database\", \"MfgSys\"); dsn.Close();"

printf -- '-db %s/db/mfgsys -ld mfgsys\n' "$root" > "$root/vantage803.pf"
printf -- '-db %s/db/mfgsyssh -1\n-db MfgSys -dt MSS -ld mfgsys -U analyser -P secret\n' "$root" > "$root/vantagesql.pf"
for appserver in Vantage803 VantageSQL; do
    printf '[UBroker.AS.%s]\nPROPATH=%s/apps\nsrvrStartupParam=-pf %s/%s.pf\n' \
        "$appserver" "$root" "$root" "${appserver,,}" >> "$DLC/properties/ubroker.properties"
done

mono example/bin/Debug/net48/Example.exe
