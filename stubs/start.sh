#!/bin/bash
# Start: run it in the folder holding C:\MySQL\FE\stat.xml, with the program's arguments (the client secret).
# Stand-in for Google's sign-in: it stores a fresh token for the settings' from_mail, then runs the program
# against the Gmail stand-in server on 127.0.0.1.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build -v q "$root/BackEnd.slnx" >/dev/null
from=$(sed -n 's:.*<from_mail>\(.*\)</from_mail>.*:\1:p' 'C:\MySQL\FE\stat.xml')
export XDG_DATA_HOME=$(mktemp -d)
store=$XDG_DATA_HOME/google-filedatastore/Google.Apis.Auth
mkdir -p "$store"
cat > "$store/Google.Apis.Auth.OAuth2.Responses.TokenResponse-$from" <<JSON
{"access_token":"local-token","token_type":"Bearer","expires_in":3600,"refresh_token":"local-refresh",
"scope":"https://www.googleapis.com/auth/gmail.send","IssuedUtc":"$(date -u +%FT%TZ)"}
JSON
port=${GMAIL_PORT:-5087}
dotnet "$root/stubs/GmailServer/bin/Debug/net10.0/GmailServer.dll" --urls "http://127.0.0.1:$port" --Logging:LogLevel:Default=Warning &
server=$!
until (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
code=0
GMAIL_API_URI=http://127.0.0.1:$port/ dotnet "$root/src/bin/Debug/net10.0/BackEnd.dll" "$@" || code=$?
echo "Exit code: $code"
kill $server
