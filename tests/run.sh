#!/bin/bash
# Installs what the tests need, then builds and runs them: Debian's pyftpdlib (the FTP tests
# start it on 127.0.0.1 port 21) and an /etc/hosts line that points FileUtil's FTP server name,
# ftp.files.example, at this machine.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! /usr/bin/python3 -c 'import pyftpdlib' 2>/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3-pyftpdlib
fi
grep -q '^127\.0\.0\.1[[:space:]]\+ftp\.files\.example' /etc/hosts || echo '127.0.0.1 ftp.files.example' >> /etc/hosts
dotnet test BradeBex.General.slnx
