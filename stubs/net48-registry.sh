#!/usr/bin/env bash
# Stand-in for what a Windows PC with .NET Framework 4.8 holds in its registry: puts HKLM
# SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\ Release 528040 into Mono's registry
# (/etc/mono/registry, or MONO_REGISTRY_PATH), which the installer's .NET check reads.
set -euo pipefail
csharp -e 'Microsoft.Win32.Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release", 528040, Microsoft.Win32.RegistryValueKind.DWord);'
