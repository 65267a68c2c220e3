#!/usr/bin/env bash
# Installs what the tests need: real local servers (FTP/FTPS, SFTP, WebDAV, S3, Azure Blob), and
# curl and openssl for the panel agent (obnotra-agent.sh) the panel tests install and run.
# Idempotent: installs only what is missing; apt-get update runs at most once.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

apt_pkgs=(python3-pyftpdlib python3-openssl openssh-server openssh-client rclone curl openssl)
missing=()
for p in "${apt_pkgs[@]}"; do
  dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing+=("$p")
done
if ((${#missing[@]})); then
  apt-get update -qq
  apt-get install -y -qq --no-install-recommends "${missing[@]}" >/dev/null
fi

command -v azurite >/dev/null 2>&1 || npm install -g --silent azurite >/dev/null
command -v moto_server >/dev/null 2>&1 || { echo "moto_server missing (comes with the machine's Python)" >&2; exit 1; }

# The SFTP tests' sshd (127.0.0.1 only, started and stopped by the tests) logs in this local
# account by password, key, certificate and agent; RemoteArchive runs tar in its shell.
id obnotrasftp >/dev/null 2>&1 || useradd -m -s /bin/bash obnotrasftp
echo 'obnotrasftp:obnotra-sftp-pw' | chpasswd
