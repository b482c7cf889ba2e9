#!/bin/sh
# Stand-in for the Windows registry's own keys: creates HKLM\SYSTEM\CurrentControlSet\services and
# ...\Control\Nls\CodePage (OEMCP and ACP: 65001, this host's UTF-8 code page) in Mono's registry
# when they are missing. Mono keeps LocalMachine under /etc/mono/registry, or $MONO_REGISTRY_PATH.
exec csharp -e '
var regLm = Microsoft.Win32.Registry.LocalMachine;
regLm.CreateSubKey(@"SYSTEM\CurrentControlSet\services").Close();
var regCp = regLm.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Nls\CodePage");
foreach (var sName in new[] { "OEMCP", "ACP" })
  if (regCp.GetValue(sName) == null) regCp.SetValue(sName, "65001");
regCp.Close();'
