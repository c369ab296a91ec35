#!/bin/sh
# Lays out a runnable installation from the build output (out/bin) and the shipped data:
#   DEST/bin       the assemblies and their .config files
#   DEST/settings  SettingsDir (settings/)
#   DEST/product   ProductPath (product/: registrykey.ini, Templates/, the pickup folder)
#   DEST/registry  Mono's machine registry store (registry/: the value registrykey.ini names)
#   DEST/data      the mail drop folders (DSTargetDir, EnvelopeTargetDir, TempPath)
#   DEST/sqldata   the SQL Server stand-in's data folder (sqldata/: its logins, the database Archive)
# and writes these absolute paths (and the Attendant's port) into every .config's appSettings, and
# the SQL port into the archive's connection (settings/BradaTro.Configuration.DALConnections.xml).
# Usage: tools/install.sh DEST [PORT [SQLPORT]]     (PORT defaults to 8085, SQLPORT to 14330)
set -e
[ -n "$1" ] || { echo "usage: $0 DEST [PORT [SQLPORT]]" >&2; exit 2; }
SRC=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$1"
DEST=$(cd "$1" && pwd)
PORT=${2:-8085}
SQLPORT=${3:-14330}

mkdir -p "$DEST/bin" "$DEST/settings" "$DEST/product/Pickup" "$DEST/registry" \
	"$DEST/data/DSTargetDir" "$DEST/data/EnvelopeTargetDir" "$DEST/data/TempPath"
cp -R "$SRC/out/bin/." "$DEST/bin/"
cp -R "$SRC/settings/." "$DEST/settings/"
cp -R "$SRC/product/." "$DEST/product/"
cp -R "$SRC/registry/." "$DEST/registry/"
mkdir -p "$DEST/sqldata"
cp -R "$SRC/sqldata/." "$DEST/sqldata/"
sed -i -e "s#127\.0\.0\.1,14330#127.0.0.1,$SQLPORT#g" "$DEST/settings/BradaTro.Configuration.DALConnections.xml"

set_key() # key value: in every .config of bin
{
	sed -i -E "s#(<add +key=\"$1\" +value=\")[^\"]*#\\1$2#" "$DEST"/bin/*.config
}
set_key SettingsDir "$DEST/settings"
set_key ProductPath "$DEST/product"
for k in DSTargetDir EnvelopeTargetDir TempPath; do set_key $k "$DEST/data/$k"; done
# the upgrade tool envelopes in folders of its own, apart from the Attendant's plug-ins
mkdir -p "$DEST/data/Upgrade/DSTargetDir" "$DEST/data/Upgrade/EnvelopeTargetDir"
sed -i -E "s#(<add +key=\"(DSTargetDir|EnvelopeTargetDir)\" +value=\")[^\"]*#\1$DEST/data/Upgrade/\2#" "$DEST/bin/BradaTroUpgrade.exe.config"
# DirectoryEngine names its assembly relative to ProductPath: point it at bin
sed -i -E "s#(<add +key=\"DirectoryEngine\" +value=\")([^/\"][^\"]*)#\1$DEST/bin/\2#" "$DEST"/bin/*.config
sed -i -e "s#127\.0\.0\.1:8085#127.0.0.1:$PORT#g" -e "s#port=\"8085\"#port=\"$PORT\"#g" "$DEST"/bin/*.config

echo "Start the SQL Server stand-in with:"
echo "  mono $DEST/bin/SqlServer.exe $SQLPORT $DEST/sqldata"
echo "Start the Attendant with:"
echo "  cd $DEST/bin && MONO_IOMAP=all MONO_REGISTRY_PATH=$DEST/registry mono IXROREL.Svc.exe"
