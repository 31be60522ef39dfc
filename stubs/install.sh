#!/usr/bin/env bash
# Stand-in for the program's installer (Windows setup), idempotent. Writes the registry values that
# InstallSettings and UpdaterSettings read (Mono's registry), makes the HKCU Run key, copies the
# shipped cspeidas.cnf and p11eidas.cnf into place, makes the test certificates with openssl and a
# SoftHSM token that holds them (the card). Usage: install.sh [INSTALL_DIR]
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
install_dir=$(cd "${1:-$root/src/bin/Debug/net48}" && pwd)/
config_dir=$HOME/.vsc/
card_dir=$HOME/.vsc/card
module=/usr/lib/softhsm/libsofthsm2.so
mkdir -p "$config_dir" "$card_dir" "$HOME/.p11eidas"

[ -f "$config_dir/cspeidas.cnf" ] || cp "$root/src/cspeidas.cnf" "$config_dir/cspeidas.cnf"
[ -f "$HOME/.p11eidas/p11eidas.cnf" ] || cp "$root/src/p11eidas.cnf" "$HOME/.p11eidas/p11eidas.cnf"

csharp -e "
var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\\Alvalin eIDAS Virtual Smart Card\");
key.SetValue(\"InstallPath\", \"$install_dir\");
key.SetValue(\"ConfigPath\", \"$config_dir\");
key.SetValue(\"Pkcs11Library\", \"$module\");
key.SetValue(\"CSP\", \"eIDAS Virtual Smart Card CSP\");
key.SetValue(\"Language\", 1033, Microsoft.Win32.RegistryValueKind.DWord);
key.Close();
Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\"Software\\Microsoft\\Windows\\CurrentVersion\\Run\").Close();
"

# The test certificates: root CA, intermediate CA, the user's, another person's.
cd "$card_dir"
if [ ! -f other.der ]; then
  ext() { printf 'basicConstraints=critical,CA:%s\n' "$1" > "$2.ext"; }
  make() { # name subject issuer ca
    openssl req -new -newkey rsa:2048 -nodes -keyout "$1.key" -subj "$2" -out "$1.csr" 2>/dev/null
    ext "$4" "$1"
    if [ "$3" = self ]; then
      openssl x509 -req -in "$1.csr" -signkey "$1.key" -days 3650 -extfile "$1.ext" -out "$1.pem" 2>/dev/null
    else
      openssl x509 -req -in "$1.csr" -CA "$3.pem" -CAkey "$3.key" -CAcreateserial -days 3650 -extfile "$1.ext" -out "$1.pem" 2>/dev/null
    fi
    openssl x509 -in "$1.pem" -outform DER -out "$1.der"
  }
  make root "/CN=VSC Test Root CA" self true
  make ca "/CN=VSC Test Issuing CA" root true
  make user "/CN=VSC Test User" ca false
  make other "/CN=VSC Other Person" ca false
  openssl pkey -in user.key -pubout -outform DER -out user.pub.der
  echo "VSC Test User" > user.txt
  cp user.der identity-signature.der
fi

# The card: a SoftHSM token holding the four certificates and the user's public key.
if ! softhsm2-util --show-slots | grep -q "Label:.*vsc-card"; then
  softhsm2-util --init-token --free --label vsc-card --pin 1234 --so-pin 12345678 >/dev/null
  p11() { pkcs11-tool --module "$module" --token-label vsc-card --login --pin 1234 "$@" >/dev/null; }
  p11 --write-object root.der --type cert --id 02 --label root
  p11 --write-object ca.der --type cert --id 03 --label ca
  p11 --write-object user.der --type cert --id 01 --label user
  p11 --write-object user.pub.der --type pubkey --id 01 --label user
  p11 --write-object other.der --type cert --id 04 --label other
fi
