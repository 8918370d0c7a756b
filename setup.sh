#!/usr/bin/env bash
# Prepara esta máquina para rodar e testar o AlviFen (como root, idempotente):
# os substitutos de stubs/ e o OpenSSH local usado pelo PostgreSQL via SSH.
# PostgreSQL e MariaDB precisam estar no ar.
set -euo pipefail
cd "$(dirname "$0")"

bash stubs/sybase/setup.sh

# OpenSSH em 127.0.0.1:2222 com uma chave feita aqui e o alias "alvifen-pg" no ~/.ssh/config.
# Por esse alias o App acha o PostgreSQL local (5432) e entra com o usuário alvifen/alvifen criado acima.
mkdir -p /run/sshd ~/.ssh && chmod 700 ~/.ssh
ssh-keygen -A >/dev/null
[ -f ~/.ssh/alvifen_ci ] || ssh-keygen -q -t ed25519 -N '' -f ~/.ssh/alvifen_ci
touch ~/.ssh/authorized_keys && chmod 600 ~/.ssh/authorized_keys
grep -qF "$(cat ~/.ssh/alvifen_ci.pub)" ~/.ssh/authorized_keys || cat ~/.ssh/alvifen_ci.pub >> ~/.ssh/authorized_keys
cat > /etc/ssh/sshd_alvifen_config <<CONF
Port 2222
ListenAddress 127.0.0.1
PermitRootLogin prohibit-password
PasswordAuthentication no
PidFile /run/sshd_alvifen.pid
Subsystem sftp internal-sftp
CONF
pgrep -f sshd_alvifen_config >/dev/null || /usr/sbin/sshd -f /etc/ssh/sshd_alvifen_config
touch ~/.ssh/config
if ! grep -q '^Host alvifen-pg$' ~/.ssh/config; then
  cat >> ~/.ssh/config <<CONF

Host alvifen-pg
    HostName 127.0.0.1
    Port 2222
    User $(id -un)
    IdentityFile ~/.ssh/alvifen_ci
    StrictHostKeyChecking no
    UserKnownHostsFile /dev/null
    LogLevel ERROR
CONF
fi
