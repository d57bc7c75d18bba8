#!/usr/bin/env bash
# Starts the backend stand-in on 127.0.0.1 and the Melsavio app pointed at it (every host:
# Firebase Auth, secure token, Firestore, Realtime DB, the Melsavio backend, Google sign-in). The app runs
# from a copy of its build output, so the packaged config files there keep their placeholders.
# Under Xvfb when there is no display. PORT (default 5199) picks the stand-in's port.
set -euo pipefail
root=$(cd "$(dirname "$0")/../.." && pwd)
port=${PORT:-5199}
base="http://127.0.0.1:$port"
dotnet build "$root/src/Melsavio.csproj" -v:q -nologo
dotnet build "$root/stubs/backend" -v:q -nologo
run=$(mktemp -d)
cp -r "$root/src/bin/Debug/net10.0/." "$run/"
cat > "$run/firebase.config.json" <<JSON
{ "FirebaseApiKey": "melsavio-local-api-key", "ProjectId": "melsavio-local", "RtdbUrl": "$base/rtdb",
  "IdentityToolkitBaseUrl": "$base/identitytoolkit/v1", "SecureTokenBaseUrl": "$base/securetoken/v1",
  "FirestoreBaseUrl": "$base/firestore/v1",
  "GoogleClientId": "melsavio-local-google-client", "GoogleClientSecret": "melsavio-local-google-secret",
  "GoogleAuthorizationUrl": "$base/google/o/oauth2/v2/auth", "GoogleTokenUrl": "$base/google/token" }
JSON
cat > "$run/backend.config.json" <<JSON
{ "PaymentApiUrl": "$base/payments/", "LivePresenceApiUrl": "$base/livePresence/",
  "PublicApiKey": "melsavio-local-client-key" }
JSON
dotnet run --no-build --project "$root/stubs/backend" -- --urls "$base" &
server=$!
trap 'kill $server 2>/dev/null' EXIT
if [ -z "${DISPLAY:-}" ]; then xvfb-run -a -s "-screen 0 1600x1000x24" dotnet "$run/Melsavio.dll"; else dotnet "$run/Melsavio.dll"; fi
