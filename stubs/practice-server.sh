#!/bin/bash
# Usage: stubs/practice-server.sh APP ROOT. Sets up a practice server for DorneRia.exe in APP: registry values,
# services, files and database under ROOT, Belrito_EDT.xml and the service URL beside the exe; starts the stand-ins.
set -e
here=$(cd "$(dirname "$0")" && pwd)
app=$(cd "$1" && pwd)
root=$(mkdir -p "$2" && cd "$2" && pwd)
pids=${TMPDIR:-/tmp}/belrito-stand-ins.pids
[ -f "$pids" ] && kill $(cat "$pids") 2>/dev/null && sleep 0.5
rm -rf "${root:?}"/* "$app/Downloads"
mkdir -p "$root"/{sc,pgdata,Regulator,DataCollection,Guardian,source,files}
for s in postgresql-x64-13 'MSSQL$APOLLOMED' EvmeriaRegulator EvmeriaDataCollection EvmeriaGuardian; do
  echo 4 RUNNING > "$root/sc/$s"
done
printf "listen_addresses = '*'\n#max_connections = 100\nshared_buffers = 128MB\n" > "$root/pgdata/postgresql.conf"
echo '<configuration><appSettings><add key="AWSBucket" value="old" /><add key="Region" value="eu-west-2" /></appSettings></configuration>' \
  > "$root/Regulator/EvmeriaRegulator.exe.config"
echo collected > "$root/source/data.csv"
echo adc > "$root/files/EvmeriaDataCollection.exe"
echo guardian > "$root/files/EvmeriaGuardian.exe"

reg() { # reg KEY NAME VALUE ...: the key's string values under HKEY_LOCAL_MACHINE
  local key=/etc/mono/registry/LocalMachine/$(echo "$1" | tr 'A-Z\\' 'a-z/')
  mkdir -p "$key"
  shift
  printf '<values>\n%s</values>\n' "$(printf '<value name="%s" type="string">%s</value>\n' "$@")" > "$key/values.xml"
}
reg 'SOFTWARE\Evmeria' NatCode A12345 ClinSysID 10 SAPassword Pr4ctice! A3Status Active
reg 'SOFTWARE\PostgreSQL\Services\postgresql-x64-13' 'Data Directory' "$root/pgdata"
reg 'SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL' APOLLOMED MSSQL15.APOLLOMED
reg 'SOFTWARE\Microsoft\Microsoft SQL Server\MSSQL15.APOLLOMED\MSSQLServer\SuperSocketNetLib\Tcp' Enabled 0
for s in Regulator DataCollection Guardian; do
  reg "SYSTEM\CurrentControlSet\Services\Evmeria$s" ImagePath "$root/$s/Evmeria$s.exe"
done

web=http://127.0.0.1:8081/IMKeyDelivery/Service.asmx
sed -i "s#<value>.*</value>#<value>$web</value>#" "$app/DorneRia.exe.config"
cat > "$app/Belrito_EDT.xml" <<EOF
<Config>
  <Release Type="Live" Version="1.0.0.0" WebReference="$web">
    <Download Service="EvmeriaDataCollection" Url="file://$root/files/EvmeriaDataCollection.exe" />
    <Download Service="EvmeriaGuardian" Url="file://$root/files/EvmeriaGuardian.exe" />
    <SQL ClinSysID="10" Name="IM1Release">UPDATE SourceConfig SET Value = 'IM1' WHERE Name = 'RELEASE'</SQL>
    <SQL ClinSysID="20" Name="OtherRelease">UPDATE SourceConfig SET Value = 'other' WHERE Name = 'RELEASE'</SQL>
    <SourceConfig Name="RUNINHOUR" Value="3" />
    <AWS Key="AWSBucket" Value="evmeria-uploads" />
    <AWS Key="AWSRegion" Value="eu-west-1" />
  </Release>
  <Release Type="QA" Version="1.0.0.0" WebReference="$web" />
</Config>
EOF
python3 -c 'import sqlite3, sys; sqlite3.connect(sys.argv[1]).executescript(sys.stdin.read())' "$root/evmeria.db" <<EOF
CREATE TABLE SourceConfig (Name TEXT, Value TEXT);
CREATE TABLE Metrics (Name TEXT, RunInHour INT);
CREATE TABLE RegulatorConfig (Name TEXT, Value TEXT);
INSERT INTO SourceConfig VALUES ('POLLINTERVAL', '300'), ('RUNINHOUR', '1'), ('DIRECTORY', '$root/source'), ('RELEASE', '');
INSERT INTO Metrics VALUES ('Appointments', 1), ('Patients', 1);
INSERT INTO RegulatorConfig VALUES ('LASTUPDATE', '');
EOF
cd "$root"
python3 "$here/sqlserver.py" --db evmeria.db --journal sql.journal > sqlserver.out 2>&1 & echo $! > "$pids"
python3 "$here/keydelivery.py" --journal keydelivery.journal > keydelivery.out 2>&1 & echo $! >> "$pids"
sleep 1
