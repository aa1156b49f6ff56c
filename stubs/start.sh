#!/bin/bash
# Start, and stand-in for Google's sign-in: run it where C:\MySQL\FE\stat.xml is, with the client secret.
# It stores a fresh token for from_mail and runs the program against the Gmail stand-in on 127.0.0.1.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build -v q "$root/BackEnd.slnx" >/dev/null
from=$(sed -n 's:.*<from_mail>\(.*\)</from_mail>.*:\1:p' 'C:\MySQL\FE\stat.xml')
export XDG_DATA_HOME=$(mktemp -d)
store=$XDG_DATA_HOME/google-filedatastore/Google.Apis.Auth
mkdir -p "$store"
echo "{\"access_token\":\"local\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"refresh_token\":\"local\",
\"scope\":\"https://www.googleapis.com/auth/gmail.send\",\"IssuedUtc\":\"$(date -u +%FT%TZ)\"}" \
    > "$store/Google.Apis.Auth.OAuth2.Responses.TokenResponse-$from"
port=5087
dotnet "$root/stubs/GmailServer/bin/Debug/net10.0/GmailServer.dll" --urls http://127.0.0.1:$port --Logging:LogLevel:Default=Warning &
server=$!
until (echo > /dev/tcp/127.0.0.1/$port) 2>/dev/null; do sleep 0.2; done
code=0
GMAIL_API_URI=http://127.0.0.1:$port/ dotnet "$root/src/bin/Debug/net10.0/BackEnd.dll" "$@" || code=$?
echo "Exit code: $code"
kill $server
