# Starts SYNENIA Agent through its supervisor when /health does not answer ok, and with -AutoStart
# also the tray (its mutex keeps one copy). Waits up to 30 s for /health: exit 0 once it is ok,
# else exit 1. Windows PowerShell 5.1 syntax; the launcher checks the agent's health itself.
param([switch]$NoBrowser, [switch]$AutoStart)
$root = $PSScriptRoot

function Test-Health {
  try { return (Invoke-RestMethod -Uri 'http://127.0.0.1:47831/health' -TimeoutSec 2 -UseBasicParsing).ok -eq $true } catch { return $false }
}

if (-not (Test-Health)) { Start-Process -FilePath (Join-Path $root 'Supervisor.exe') -ArgumentList ('"' + $root + '"') -WindowStyle Hidden }
if ($AutoStart) { Start-Process -FilePath (Join-Path $root 'Tray.exe') }
for ($i = 0; $i -lt 60; $i++) {
  if (Test-Health) { exit 0 }
  Start-Sleep -Milliseconds 500
}
[Console]::Error.WriteLine('SYNENIA Agent did not answer /health within 30 seconds.')
exit 1
