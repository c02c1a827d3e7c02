#!/bin/bash
# Install step of the stand-in agent (not the real engine): lays stubs/agent/commander.mjs into an
# install root (default bin/) as version 1.0.0 with a copy of this machine's node as node.exe, writes
# the stand-in's settings (fresh setup and desktop-login codes, the PC password, sample tasks) and
# the matching data/*.dpapi files, protected with Mono's ProtectedData for the current user.
# Usage: stubs/install.sh [ROOT]; the PC password is $SYNENIA_PC_PASSWORD, else a new one is printed.
set -e
here=$(cd "$(dirname "$0")" && pwd)
root=$(mkdir -p "${1:-$here/../bin}" && cd "${1:-$here/../bin}" && pwd)
mkdir -p "$root/versions/1.0.0" "$root/data"
cp "$(command -v node)" "$root/versions/1.0.0/node.exe"
cp "$here/agent/commander.mjs" "$root/versions/1.0.0/commander.mjs"
echo '{"version":"1.0.0"}' > "$root/current.json"
rm -f "$root/data/agent-stopped.json" "$root/data/stop-request.json"
code() { head -c 12 /dev/urandom | base64 | tr '+/' '-_'; }
bootstrap=$(code) desktop=$(code) password=${SYNENIA_PC_PASSWORD:-$(code)}
cat > "$root/data/agent-stub.json" <<JSON
{
  "bootstrapCode": "$bootstrap", "desktopCode": "$desktop", "password": "$password", "account": "local-pc",
  "setupDone": false, "passwordLogin": false, "connectState": "auth_required",
  "tasks": [
    { "id": "t1", "state": "REQUESTED", "action": { "kind": "git", "operation": "commit", "path": "$HOME/project", "message": "Fix build", "branch": "main" } },
    { "id": "t2", "state": "REQUESTED", "action": { "kind": "file", "operation": "write", "path": "$HOME/project/README.md" }, "preview": { "diff": "--- a/README.md\n+++ b/README.md\n@@ -1 +1 @@\n-Hello\n+Hello, world" } },
    { "id": "t3", "state": "REQUESTED", "action": { "kind": "command", "command": "npm test", "cwd": "$HOME/project", "policy": "development" } },
    { "id": "t4", "state": "REQUESTED", "action": { "kind": "agent", "agent": "codex", "cwd": "$HOME/project", "task": "Add tests" }, "approvalChoice": { "scope": "local-pc", "mode": "review", "roots": ["$HOME/project"] } }
  ]
}
JSON
cat > "$root/data/protect.csx" <<CS
using System.Security.Cryptography;
foreach (var pair in new[] { new[] { "bootstrap.dpapi", "$bootstrap" }, new[] { "desktop-login.dpapi", "$desktop" } })
  System.IO.File.WriteAllText("$root/data/" + pair[0], System.Convert.ToBase64String(ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes("{\"code\":\"" + pair[1] + "\"}"), null, DataProtectionScope.CurrentUser)));
CS
csharp -r:System.Security.dll "$root/data/protect.csx" && rm "$root/data/protect.csx"
[ -n "$SYNENIA_PC_PASSWORD" ] || echo "PC password: $password"
