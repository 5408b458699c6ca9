#!/usr/bin/env bash
# Installs the Debian packages that the library, its tests and its example need, and starts on 127.0.0.1 the real
# servers that stand in for the lab's: MariaDB with database kuponok, and OpenSSH's sshd serving SFTP on port 22,
# each for the user and password that src/Utils.cs names. Run it as root; it can run again while they are up.
set -euo pipefail
cd "$(dirname "$0")"
packages=(mono-devel libgdiplus xvfb xauth mariadb-server openssh-server)
if ! dpkg -s "${packages[@]}" >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends "${packages[@]}"
fi
setting() { sed -n "s/.* $1 = \"\(.*\)\";/\1/p" src/Utils.cs; }

# MariaDB
mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
if ! mysqladmin ping >/dev/null 2>&1; then
    mysqld_safe --bind-address=127.0.0.1 >/dev/null 2>&1 &
    for _ in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql <<SQL
CREATE DATABASE IF NOT EXISTS $(setting sqldb);
CREATE USER IF NOT EXISTS '$(setting sqlusername)'@'%' IDENTIFIED BY '$(setting sqlpasswd)';
GRANT ALL ON $(setting sqldb).* TO '$(setting sqlusername)'@'%';
SQL

# SFTP: its user, with a download/ folder that holds a kutyasupply.etx for UploadToSFTP to replace
user=$(setting sftpusername)
id "$user" >/dev/null 2>&1 || useradd --badname -m "$user"
echo "$user:$(setting sftppasswd)" | chpasswd
download=$(getent passwd "$user" | cut -d: -f6)/download
mkdir -p "$download"
[ -e "$download/kutyasupply.etx" ] || touch "$download/kutyasupply.etx"
chown -R "$user:" "$download"
ssh-keygen -A
mkdir -p /run/sshd
cat > /etc/ssh/vetlab_sshd_config <<CONF
ListenAddress 127.0.0.1
Port 22
PasswordAuthentication yes
UsePAM yes
Subsystem sftp internal-sftp
PidFile /run/vetlab_sshd.pid
CONF
if ! { [ -e /run/vetlab_sshd.pid ] && kill -0 "$(cat /run/vetlab_sshd.pid)" 2>/dev/null; }; then
    /usr/sbin/sshd -f /etc/ssh/vetlab_sshd_config
fi
