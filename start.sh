#!/usr/bin/env bash
# Starts ZensaVik here: builds, starts the cloud stand-in (stubs/Cloud) on 127.0.0.1, points the
# practice file's SmsGateway at it, then runs the program under Mono (in Xvfb when there is no display).
# Arguments go to the program, e.g. ./start.sh --tray
set -euo pipefail
cd "$(dirname "$0")"
port=${ZENSAVIK_CLOUD_PORT:-5080}
data=${ZENSAVIK_CLOUD_DATA:-/tmp/zensavik-cloud}

dotnet build ZensaVik.slnx -v q -nologo -clp:ErrorsOnly
mono stubs/Cloud/bin/Debug/net48/ZensaVik.CloudStub.exe --port "$port" --data "$data" &
cloud=$!
trap 'kill $cloud 2>/dev/null' EXIT

# The practice file lives in the common application data folder, which Mono maps to /usr/share.
practice=/usr/share/ZensaVik/practice.txt
mkdir -p "$(dirname "$practice")"
touch "$practice"
sed -i '/^SmsGateway=/d' "$practice"
echo "SmsGateway=http://127.0.0.1:$port" >> "$practice"

export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
  mono PDFCompressor/bin/Debug/net48/PDFCompressor.exe "$@"
else
  xvfb-run -a -s "-screen 0 1440x1080x24" mono PDFCompressor/bin/Debug/net48/PDFCompressor.exe "$@"
fi
