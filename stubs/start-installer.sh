#!/usr/bin/env bash
# Starts the Windows Forms installer under Mono as on a PC behind an office proxy: the stand-in
# servers (P12ServerStandIn) listen on 127.0.0.1:PORT, their CA is trusted, Mono's registry gets
# the .NET 4.8 release and the proxy "127.0.0.1:PORT", and the stand-in stops when the installer
# closes. Without a display it runs under xvfb-run.
#   bash stubs/start-installer.sh [PORT]
set -euo pipefail
cd "$(dirname "$0")/.."
port=${1:-18080}
ca=$(mktemp "${TMPDIR:-/tmp}/p12-standin-ca.XXXXXX.crt")

dotnet build P12InstallerForms/P12InstallerForms.csproj -v q -nologo
dotnet build stubs/P12ServerStandIn/P12ServerStandIn.csproj -v q -nologo

mono stubs/P12ServerStandIn/bin/Debug/net48/P12ServerStandIn.exe "$port" "$ca" &
standin=$!
trap 'kill $standin 2>/dev/null || true; rm -f "$ca"' EXIT
for _ in $(seq 100); do [ -s "$ca" ] && break; sleep 0.2; done
cert-sync --quiet --user "$ca"

bash stubs/net48-registry.sh
csharp -e 'var k = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
Microsoft.Win32.Registry.SetValue(k, "ProxyEnable", 1, Microsoft.Win32.RegistryValueKind.DWord);
Microsoft.Win32.Registry.SetValue(k, "ProxyServer", "127.0.0.1:'"$port"'");'

cd P12InstallerForms/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then
    MONO_IOMAP=all mono ./obronex証明書インストール.exe
else
    MONO_IOMAP=all xvfb-run -a mono ./obronex証明書インストール.exe
fi
