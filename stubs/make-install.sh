#!/bin/bash
# Makes a runnable install folder of the suite on Linux (a stand-in for the Windows installer's
# work): the built assemblies, the Windows API stand-in, install.ini, ini_resident.cry, Ghostscript,
# 7-Zip and GnuPG linked from Debian's packages, a GnuPG key pair made here for the recipient the
# code encrypts for (a stand-in for the maker's key), the driver stand-in and a plugins folder.
# Usage: stubs/make-install.sh DIR [APPNAME [TRANSFER_INI]]
#   TRANSFER_INI: plain transfer settings to encrypt as ini_resident.cry; by default COPYFILE into
#   DIR/transferts.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
dir=$(mkdir -p "$1" && cd "$1" && pwd)
app=${2:-Demo}
out="$here/out"
[ -f "$out/ResidentSpooler.exe" ] || { echo "build first: ./build.sh" >&2; exit 1; }

cp -r "$out"/*.dll "$out"/*.exe "$out"/*.config "$out"/*.so "$dir"/
mkdir -p "$dir/plugins" "$dir/transferts"
chmod 700 "$dir"

if [ ! -f "$dir/install.ini" ]; then
  cat > "$dir/install.ini" <<INI
[customer]
AppName=$app
ProgressWindow=1
NotifyUploadQueueEmpty=1
Reprises=1
[transfert]
MADoutputfilepath=$dir/transferts
ArchiveDirectory=
[plugins]
DriverLight=1
INI
fi

if [ $# -ge 3 ]; then
  cp "$3" "$dir/ini_resident.ini"
else
  printf '[GENERAL]\nMODE=COPYFILE\nREPRISES=1\n[COPYFILE]\nPATH=%s\n' "$dir/transferts" > "$dir/ini_resident.ini"
fi
(cd "$dir" && csharp -r:Go2PDFCommon.dll -e 'Go2PDFCommon.modcryptage.CryptFile("ini_resident.ini");' >/dev/null)
rm "$dir/ini_resident.ini"

gs_lib=$(ldconfig -p | awk '/libgs\.so\.10 /{lib=$NF} END{print lib}')
ln -sf "$gs_lib" "$dir/gsdll64.dll"
ln -sf "$(command -v 7za)" "$dir/${app}_7za.exe"
ln -sf "$(command -v gpg)" "$dir/gpg.exe"
if ! gpg --homedir "$dir" --list-keys technique@mail.example >/dev/null 2>&1; then
  gpg --homedir "$dir" --batch --passphrase '' --quick-gen-key technique@mail.example default default never 2>/dev/null
  gpgconf --homedir "$dir" --kill gpg-agent
fi
cp "$here/stubs/driver-standin.sh" "$dir/${app}Driver.exe"
chmod +x "$dir/${app}Driver.exe"
echo "$dir"
