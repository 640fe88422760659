#!/usr/bin/env bash
# Stand-in for the host's part of an update: what VALLEREL FindX and its update server do before and
# around the helper. Usage: findx-update.sh <install-dir> <profile-dir> <current-version> <new-version> [installer]
set -euo pipefail
[ $# -ge 4 ] || { echo "usage: $0 <install-dir> <profile-dir> <current-version> <new-version> [installer]" >&2; exit 2; }
here=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$1" "$2"
install=$(cd "$1" && pwd) profile=$(cd "$2" && pwd) current=$3 version=$4
dotnet build -nologo -v q "$here/../src/OssLiveProto" -o "$here/out/helper" >&2
nonce=$(openssl rand -hex 20)
cache="$profile/update-cache/$nonce"
mkdir -p "$cache"
if [ $# -ge 5 ]; then
  cp "$5" "$cache/setup.exe"
else
  dotnet build -nologo -v q "$here/FindX" -p:Version="$version" -o "$here/out/findx-$version" >&2
  cp "$here/out/findx-$version/FindX.exe" "$cache/setup.exe"
fi
b64url() { base64 -w0 | tr '+/' '-_' | tr -d '='; }
data=$(printf '{"family":"tiktok-message-assistant","edition":"unified","channel":"stable","schema":1,"version":"%s","bytes":%s,"sha256":"%s"}' \
  "$version" "$(stat -c %s "$cache/setup.exe")" "$(sha256sum "$cache/setup.exe" | cut -d' ' -f1)" | b64url)
signature=$(printf 'vallerel-update-v1.%s' "$data" | openssl dgst -sha256 -sign "$here/update-signing.pem" | b64url)
keyid=$(sed 's/.*"keyId": *"\([^"]*\)".*/\1/' "$here/../src/OssLiveProto/update-public.json")
app="$install/VALLEREL FindX.exe"
# Mono reports a managed exe's main module as mono itself, so the helper can only recognise a native
# process as the running app: a copy of coreutils sleep stands in for the current FindX.
[ -e "$app" ] || cp "$(command -v sleep)" "$app"
"$app" 600 & pid=$!
printf '{"envelope":{"keyId":"%s","data":"%s","signature":"%s"},"nonce":"%s","applicationExe":"%s","profile":"%s","currentExeSha256":"%s","currentVersion":"%s","processId":%s,"processStartTicks":0}' \
  "$keyid" "$data" "$signature" "$nonce" "$app" "$profile" "$(sha256sum "$app" | cut -d' ' -f1)" "$current" "$pid" > "$cache/install-plan.json"
mono "$here/out/helper/OssLiveProto.exe" "$cache/install-plan.json" & helper=$!
# FindX exits once the helper says it is ready (or the helper gives up).
while [ ! -e "$cache/helper-ready.json" ] && [ ! -e "$cache/helper-error.json" ] && kill -0 $helper 2>/dev/null; do sleep 0.2; done
kill $pid 2>/dev/null || true
code=0; wait $helper || code=$?
echo "helper exit code: $code"
if [ -e "$cache/helper-error.json" ]; then cat "$cache/helper-error.json"; else cat "$profile/update-result.json"; fi; echo
exit $code
