#!/usr/bin/env bash
# Stand-in for the installers of the a.sign Client and of the BKU software, for the tray launcher (007):
# lays out the install folders under ROOT and writes the registry values the installers write, into Mono's
# file-based registry (HKLM under $MONO_REGISTRY_PATH, HKCU under ~/.mono/registry).
#   usage: MONO_REGISTRY_PATH=<dir> bash stubs/launcher/install.sh ROOT      (after `bash tests/run.sh`)
# ROOT/a.sign Client:        ASignLauncher.exe (+ its DLLs), ASignLauncher (the Mono runtime under the launcher's
#                            name), ASignCards.exe -> 001's apphost, BkuInterface/RenvoDex.exe -> RenvoDex's apphost,
#                            ASignFixit.exe (stand-in)
# ROOT/Bürgerkartensoftware: acSecurityLayer, Einstellungen, Zugriffsschutz, CertStore, Updater, AboutSecurityLayer
#                            (.exe, stand-ins)
# ROOT/Trace:                the log folder (a.sign Client\Trace Filename)
set -euo pipefail
: "${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to the folder for HKLM}"
ROOT=$(realpath -m "${1:?usage: install.sh ROOT}")
REPO=$(cd "$(dirname "$0")/../.." && pwd)
CLIENT="$ROOT/a.sign Client"; BKU="$ROOT/Bürgerkartensoftware"
mkdir -p "$CLIENT/BkuInterface" "$BKU" "$ROOT/Trace" "$MONO_REGISTRY_PATH"

cp -r "$REPO/007_PelmeVex/bin/Debug/net48/." "$CLIENT/"
cp /usr/bin/mono-sgen "$CLIENT/ASignLauncher"
for p in acSecurityLayer Einstellungen Zugriffsschutz CertStore Updater AboutSecurityLayer; do
    gcc -O2 -o "$BKU/$p.exe" "$REPO/stubs/launcher/standin.c"
done
gcc -O2 -o "$CLIENT/ASignFixit.exe" "$REPO/stubs/launcher/standin.c"
for f in "$REPO"/001_ASignClientAvalonia/bin/*/net10.0/ASignClientAvalonia; do
    if [ -x "$f" ]; then ln -sf "$f" "$CLIENT/ASignCards.exe"; fi
done
for f in "$REPO"/00[48]_RenvoDex/bin/*/net10.0/RenvoDex; do
    if [ -x "$f" ]; then ln -sf "$f" "$CLIENT/BkuInterface/RenvoDex.exe"; fi
done

R=Microsoft.Win32.Registry
csharp -e "
var c = $R.LocalMachine.CreateSubKey(@\"SOFTWARE\SolviDor GmbH\a.sign Client\");
c.SetValue(\"InstallDir\", \"$CLIENT\");
c.SetValue(\"DeleteLogfilesAfterXDays\", 30);
c.SetValue(\"FixIt\", \"no\");
c.SetValue(\"CleanCertsOnRefresh\", \"0\");
c.CreateSubKey(\"Trace\").SetValue(\"Filename\", \"$ROOT/Trace/asignclient.log\");
$R.LocalMachine.CreateSubKey(@\"SOFTWARE\SolviDor GmbH\Bürgerkartensoftware\").SetValue(\"InstallDir\", \"$BKU\");
$R.CurrentUser.CreateSubKey(@\"SOFTWARE\SolviDor GmbH\Bürgerkartensoftware\").SetValue(\"autoUpdate\", \"YES\");
$R.CurrentUser.CreateSubKey(@\"SOFTWARE\Microsoft\Windows\CurrentVersion\Run\").Close();
"
echo "installed under $ROOT"
