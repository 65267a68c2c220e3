#!/usr/bin/env bash
# obnoTra agent: a small root helper on a hosting-panel server (Hestia, DirectAdmin, cPanel,
# Plesk). obnoTra logs in as root with its own key and runs "obnotra-agent COMMAND"; every answer
# is one JSON line on stdout ({"ok":false,"error":...} on failure). It reads the panel's own
# files to list the sites and gives obnoTra access to one site at a time: its key in the site
# owner's authorized_keys (SFTP), or on Hestia a per-site FTP account when the owner has no shell.
#
#   install PUBKEY          copy itself to /usr/local/sbin/obnotra-agent and let PUBKEY (the
#                           obnoTra key) run only this agent as root; sites and grants are kept
#   info                    panel, versions, host, SSH port, FTP TLS
#   list                    sites: domain, owner, document root, SFTP/FTP possible, granted
#   grant DOMAIN PUBKEY     access to DOMAIN for PUBKEY (SFTP) or a new FTP password (Hestia)
#   revoke DOMAIN | revoke-all
#   status DOMAIN           disk use, files, free space, PHP, databases, error log, SSL expiry
#   log DOMAIN N            last N lines of the site's error log
#   dbdump DOMAIN DB        gzip dump of one of the owner's databases, put where the granted
#                           account can download it, with its SHA-256
#
# OBNOTRA_AGENT_ROOT, when set, is put before every server path (a copy of a panel's files).
set -u
umask 077
export LC_ALL=C
VERSION=1.3.0
R=${OBNOTRA_AGENT_ROOT:-}
BIN=$R/usr/local/sbin/obnotra-agent
STATE=$R/var/lib/obnotra-agent
HESTIA=$R/usr/local/hestia
MARK=obnotra-agent

# ---- JSON ----
esc() { printf '%s' "$1" | sed -e 's/\\/\\\\/g' -e 's/"/\\"/g' -e 's/\t/\\t/g' -e 's/[[:cntrl:]]//g'; }
js() { printf '"%s"' "$(esc "$1")"; }
jb() { [ "$1" = 1 ] && printf true || printf false; }
fail() { printf '{"ok":false,"error":%s}\n' "$(js "$1")"; exit 1; }

# ---- the panel and its sites ----
panel() {
  if [ -d "$HESTIA/data/users" ]; then echo hestia
  elif [ -d "$R/usr/local/directadmin/data/users" ]; then echo directadmin
  elif [ -f "$R/usr/local/cpanel/version" ]; then echo cpanel
  elif [ -f "$R/usr/local/psa/version" ]; then echo plesk
  else echo none; fi
}

panel_version() {
  case $(panel) in
    hestia) sed -n "s/^VERSION='\{0,1\}\([^']*\)'\{0,1\}$/\1/p" "$HESTIA/conf/hestia.conf" 2>/dev/null | head -1 ;;
    directadmin) sed -n 's/^version=//p' "$R/usr/local/directadmin/conf/directadmin.conf" 2>/dev/null | head -1 ;;
    cpanel) head -1 "$R/usr/local/cpanel/version" ;;
    plesk) awk '{print $1; exit}' "$R/usr/local/psa/version" ;;
  esac
}

# One site per line: DOMAIN TAB OWNER TAB DOCUMENT-ROOT.
sites() {
  local f u d
  case $(panel) in
    hestia)
      for f in "$HESTIA"/data/users/*/web.conf; do
        [ -f "$f" ] || continue
        u=$(basename "$(dirname "$f")")
        sed -n "s/^DOMAIN='\([^']*\)'.*/\1/p" "$f" | while read -r d; do
          printf '%s\t%s\t%s\n' "$d" "$u" "/home/$u/web/$d/public_html"
        done
      done ;;
    directadmin)
      for f in "$R"/usr/local/directadmin/data/users/*/domains.list; do
        [ -f "$f" ] || continue
        u=$(basename "$(dirname "$f")")
        while read -r d; do
          [ -n "$d" ] && printf '%s\t%s\t%s\n' "$d" "$u" "/home/$u/domains/$d/public_html"
        done < "$f"
      done ;;
    cpanel)
      # /etc/userdomains: "domain: owner"; userdata names the document root.
      while IFS=': ' read -r d u; do
        [ -n "$d" ] && [ "$d" != '*' ] && [ "$u" != nobody ] || continue
        f=$(sed -n 's/^documentroot: *//p' "$R/var/cpanel/userdata/$u/$d" 2>/dev/null | head -1)
        printf '%s\t%s\t%s\n' "$d" "$u" "${f:-/home/$u/public_html}"
      done < "$R/etc/userdomains" ;;
    plesk)
      for f in "$R"/var/www/vhosts/*/httpdocs; do
        [ -d "$f" ] || continue
        d=$(basename "$(dirname "$f")")
        printf '%s\t%s\t%s\n' "$d" "$(stat -c %U "$f")" "/var/www/vhosts/$d/httpdocs"
      done ;;
  esac
}

valid_domain() { [[ $1 =~ ^[a-z0-9]([a-z0-9.-]{0,251}[a-z0-9])?$ ]] || fail "invalid domain: $1"; }

# Sets DOMAIN OWNER DOCROOT HOMEDIR SHELL_OK UIDGID for one site.
site() {
  valid_domain "$1"
  local line
  line=$(sites | awk -F'\t' -v d="$1" '$1 == d { print; exit }')
  [ -n "$line" ] || fail "no such site on this panel: $1"
  IFS=$'\t' read -r DOMAIN OWNER DOCROOT <<< "$line"
  line=$(account "$OWNER")
  [ -n "$line" ] || fail "no system account for $OWNER"
  IFS=$'\t' read -r UIDGID HOMEDIR SHELL_OK <<< "$line"
}

# UID:GID TAB home TAB 1 when the account may log in (SFTP), else 0.
account() {
  awk -F: -v u="$1" '$1 == u { print $3 ":" $4 "\t" $6 "\t" ($7 ~ /(nologin|false)$/ || $7 == "" ? 0 : 1); exit }' "$R/etc/passwd"
}

ssh_port() { awk '$1 == "Port" { print $2; found = 1; exit } END { if (!found) print 22 }' "$R/etc/ssh/sshd_config" 2>/dev/null || echo 22; }

# FTP grants need the panel's own FTP accounts; only Hestia's CLI makes them here.
ftp_ok() { [ "$(panel)" = hestia ] && [ -x "$HESTIA/bin/v-add-web-domain-ftp" ]; }

ftp_tls() {
  grep -qsi '^ssl_enable=yes' "$R/etc/vsftpd.conf" && return 0
  grep -qsi '^[[:space:]]*TLSEngine[[:space:]]\+on' "$R"/etc/proftpd/*.conf && return 0
  [ "$(cat "$R/etc/pure-ftpd/conf/TLS" 2>/dev/null || echo 0)" -ge 1 ] 2>/dev/null
}

ftp_port() { sed -n 's/^listen_port=//p' "$R/etc/vsftpd.conf" 2>/dev/null | grep . || echo 21; }

# Grants: one line per site, "DOMAIN PROTOCOL LOGIN ROOT" (ROOT: the account's top folder).
grant_of() { awk -v d="$1" '$1 == d { print; exit }' "$STATE/grants" 2>/dev/null; }
forget() { [ -f "$STATE/grants" ] && sed -i "/^$(printf '%s' "$1" | sed 's/\./\\./g') /d" "$STATE/grants"; }
remember() { mkdir -p "$STATE"; forget "$1"; echo "$*" >> "$STATE/grants"; }

keys_file() { echo "$R$HOMEDIR/.ssh/authorized_keys"; }
drop_key() { local k; k=$(keys_file); [ -f "$k" ] && sed -i "/ $MARK:$(printf '%s' "$DOMAIN" | sed 's/\./\\./g')\$/d" "$k"; return 0; }

# ---- commands ----
cmd_install() {
  local key=${1:-} ak
  [[ $key =~ ^(ssh-ed25519|ssh-rsa|ecdsa-sha2-nistp[0-9]+)\ [A-Za-z0-9+/=]+ ]] || fail "install needs obnoTra's public key"
  key=$(printf '%s' "$key" | awk '{ print $1 " " $2 }')
  [ "$(id -u)" = 0 ] || fail "install must run as root"
  [ "$(panel)" != none ] || fail "no supported panel found (Hestia, DirectAdmin, cPanel, Plesk)"
  mkdir -p "$(dirname "$BIN")" "$STATE" "$R/root/.ssh"
  [ "$(readlink -f "$0")" = "$(readlink -f "$BIN")" ] || install -m 0755 "$0" "$BIN" || fail "cannot write $BIN"
  ak=$R/root/.ssh/authorized_keys
  touch "$ak"; chmod 600 "$ak"
  # The key may run this agent and nothing else; a new install replaces the earlier line.
  sed -i "/ $MARK\$/d" "$ak"
  echo "command=\"$BIN --ssh\",restrict $key $MARK" >> "$ak"
  printf '{"ok":true,"agent":"%s","panel":"%s","path":%s}\n' "$VERSION" "$(panel)" "$(js "$BIN")"
}

cmd_info() {
  local p; p=$(panel)
  [ "$p" != none ] || fail "no supported panel found"
  printf '{"ok":true,"panel":"%s","version":%s,"agent":"%s","host":%s,"sshPort":%d,"ftpTls":%s}\n' \
    "$p" "$(js "$(panel_version)")" "$VERSION" "$(js "$(hostname -f 2>/dev/null || hostname)")" \
    "$(ssh_port)" "$(ftp_tls && echo true || echo false)"
}

cmd_list() {
  local p first=1 d u root a; p=$(panel)
  [ "$p" != none ] || fail "no supported panel found"
  printf '{"ok":true,"panel":"%s","sites":[' "$p"
  while IFS=$'\t' read -r d u root; do
    a=$(account "$u")
    [ $first = 1 ] || printf ','; first=0
    printf '{"domain":%s,"user":%s,"path":%s,"sftp":%s,"ftp":%s,"granted":%s}' "$(js "$d")" "$(js "$u")" \
      "$(js "$root")" "$(jb "${a##*$'\t'}")" "$(ftp_ok && echo true || echo false)" \
      "$([ -n "$(grant_of "$d")" ] && echo true || echo false)"
  done < <(sites)
  printf ']}\n'
}

cmd_grant() {
  site "${1:-}"
  local key k pw login port
  key=$(printf '%s' "${*:2}" | awk '{ print $1 " " $2 }')
  if [ "$SHELL_OK" = 1 ]; then
    [[ $key =~ ^(ssh-ed25519|ssh-rsa|ecdsa-sha2-nistp[0-9]+)\ [A-Za-z0-9+/=]+$ ]] || fail "grant needs a public key"
    k=$(keys_file)
    mkdir -p "$(dirname "$k")"; touch "$k"
    drop_key
    echo "$key $MARK:$DOMAIN" >> "$k"
    chown "$UIDGID" "$(dirname "$k")" "$k"; chmod 700 "$(dirname "$k")"; chmod 600 "$k"
    remember "$DOMAIN" sftp "$OWNER" "$HOMEDIR"
    printf '{"ok":true,"protocol":"sftp","host":%s,"port":%d,"user":%s,"path":%s}\n' \
      "$(js "$(hostname -f 2>/dev/null || hostname)")" "$(ssh_port)" "$(js "$OWNER")" "$(js "$DOCROOT")"
    return
  fi
  ftp_ok || fail "$OWNER has no shell and this panel gives no FTP accounts through the agent; use the panel's API"
  # Hestia names the account OWNER_NAME; a short hash of the domain keeps one per site.
  login=obnotra_$(printf '%s' "$DOMAIN" | sha256sum | cut -c1-6)
  pw=$(tr -dc 'A-HJ-NP-Za-km-z2-9' < /dev/urandom | head -c 24)
  if grep -qs "FTP_USER='[^']*${OWNER}_$login" "$HESTIA/data/users/$OWNER/web.conf"; then
    "$HESTIA/bin/v-change-web-domain-ftp-password" "$OWNER" "$DOMAIN" "${OWNER}_$login" "$pw" >/dev/null 2>&1 \
      || fail "Hestia could not change the FTP password"
  else
    "$HESTIA/bin/v-add-web-domain-ftp" "$OWNER" "$DOMAIN" "$login" "$pw" >/dev/null 2>&1 \
      || fail "Hestia could not add the FTP account"
  fi
  remember "$DOMAIN" ftp "${OWNER}_$login" "/home/$OWNER/web/$DOMAIN"
  port=$(ftp_port)
  printf '{"ok":true,"protocol":"ftp","host":%s,"port":%d,"user":%s,"path":"/public_html","password":%s}\n' \
    "$(js "$(hostname -f 2>/dev/null || hostname)")" "$port" "$(js "${OWNER}_$login")" "$(js "$pw")"
}

# Takes one site's access away; prints nothing.
revoke_one() {
  local g proto login
  g=$(grant_of "$1")
  site "$1"
  drop_key
  read -r _ proto login _ <<< "$g"
  if [ "$proto" = ftp ]; then
    "$HESTIA/bin/v-delete-web-domain-ftp" "$OWNER" "$DOMAIN" "$login" >/dev/null 2>&1 \
      || fail "Hestia could not delete the FTP account"
  fi
  forget "$DOMAIN"
}

cmd_revoke() {
  local n=0
  [ -n "$(grant_of "${1:-}")" ] && n=1
  revoke_one "${1:-}"
  printf '{"ok":true,"revoked":%d}\n' "$n"
}

cmd_revoke_all() {
  local n=0 d
  for d in $(awk '{ print $1 }' "$STATE/grants" 2>/dev/null); do
    ( revoke_one "$d" ) >/dev/null && n=$((n + 1))
  done
  printf '{"ok":true,"revoked":%d}\n' "$n"
}

error_log() {
  local f
  for f in "/var/log/apache2/domains/$DOMAIN.error.log" "/var/log/nginx/domains/$DOMAIN.error.log" \
      "/var/log/httpd/domains/$DOMAIN.error.log" "/var/www/vhosts/system/$DOMAIN/logs/error_log" \
      "/usr/local/apache/domlogs/$DOMAIN-error_log" "$DOCROOT/error_log"; do
    [ -f "$R$f" ] && { echo "$f"; return; }
  done
}

ssl_cert() {
  local f
  for f in "$HESTIA/data/users/$OWNER/ssl/$DOMAIN.crt" "$R/usr/local/directadmin/data/users/$OWNER/domains/$DOMAIN.cert" \
      "$R/var/cpanel/ssl/apache_tls/$DOMAIN/combined" "$R/home/$OWNER/conf/web/$DOMAIN/ssl/$DOMAIN.crt"; do
    [ -f "$f" ] && { echo "$f"; return; }
  done
}

# The owner's databases: Hestia keeps a list, the other panels prefix them with "owner_".
databases() {
  local d
  if [ "$(panel)" = hestia ]; then
    sed -n "s/^DB='\([^']*\)'.*/\1/p" "$HESTIA/data/users/$OWNER/db.conf" 2>/dev/null
  else
    for d in "$R/var/lib/mysql/${OWNER}_"*; do [ -d "$d" ] && basename "$d"; done
  fi
}

cmd_status() {
  site "${1:-}"
  local dir=$R$DOCROOT disk=-1 files=-1 free=-1 php="" crt after=0 issuer="" db first=1 dbs=""
  if [ -d "$dir" ]; then
    disk=$(du -sb "$dir" 2>/dev/null | cut -f1)
    files=$(find "$dir" -type f 2>/dev/null | wc -l)
    free=$(df -B1 --output=avail "$dir" 2>/dev/null | tail -1 | tr -d ' ')
  fi
  if [ "$(panel)" = hestia ]; then
    php=$(awk -v d="$DOMAIN" "index(\$0, \"DOMAIN='\" d \"'\") == 1" "$HESTIA/data/users/$OWNER/web.conf" |
      sed -n "s/.*BACKEND='[^']*PHP-\([0-9]*\)_\([0-9]*\)'.*/\1.\2/p")
  fi
  [ -z "$php" ] && command -v php >/dev/null && php=$(php -r 'echo PHP_VERSION;' 2>/dev/null)
  crt=$(ssl_cert)
  if [ -n "$crt" ]; then
    after=$(date -d "$(openssl x509 -noout -enddate -in "$crt" 2>/dev/null | cut -d= -f2)" +%s 2>/dev/null || echo 0)
    issuer=$(openssl x509 -noout -issuer -nameopt oneline -in "$crt" 2>/dev/null | sed 's/^issuer= *//')
  fi
  for db in $(databases); do
    [ $first = 1 ] || dbs+=","; first=0
    dbs+="{\"name\":$(js "$db"),\"bytes\":$( [ -d "$R/var/lib/mysql/$db" ] && du -sb "$R/var/lib/mysql/$db" | cut -f1 || echo -1)}"
  done
  printf '{"ok":true,"domain":%s,"user":%s,"path":%s,"diskBytes":%d,"files":%d,"freeBytes":%d,"php":%s,' \
    "$(js "$DOMAIN")" "$(js "$OWNER")" "$(js "$DOCROOT")" "${disk:--1}" "${files:--1}" "${free:--1}" "$(js "$php")"
  printf '"databases":[%s],"errorLog":%s,"sslNotAfter":%d,"sslIssuer":%s}\n' \
    "$dbs" "$(js "$(error_log)")" "${after:-0}" "$(js "$issuer")"
}

cmd_log() {
  site "${1:-}"
  local n=${2:-100} f
  [[ $n =~ ^[0-9]{1,4}$ ]] && [ "$n" -ge 1 ] && [ "$n" -le 1000 ] || fail "line count must be 1-1000"
  f=$(error_log)
  [ -n "$f" ] || fail "no error log for $DOMAIN"
  printf '{"ok":true,"file":%s,"size":%d,"lines":[' "$(js "$f")" "$(stat -c %s "$R$f")"
  # Bytes that are not UTF-8 are dropped so the answer stays valid JSON.
  tail -n "$n" "$R$f" | iconv -c -f UTF-8 -t UTF-8 | sed -e 's/\\/\\\\/g' -e 's/"/\\"/g' -e 's/\t/\\t/g' -e 's/[[:cntrl:]]//g' |
    awk 'NR > 1 { printf "," } { printf "\"%s\"", $0 }'
  printf ']}\n'
}

cmd_dbdump() {
  site "${1:-}"
  local db=${2:-} dir file g root rel sum bytes
  [[ $db =~ ^[A-Za-z0-9_]{1,64}$ ]] || fail "invalid database name"
  databases | grep -qx "$db" || fail "$db does not belong to $DOMAIN"
  command -v mysqldump >/dev/null || fail "mysqldump not found"
  g=$(grant_of "$DOMAIN")
  [ -n "$g" ] || fail "$DOMAIN has no obnoTra access; grant it first"
  read -r _ _ _ root <<< "$g"
  # Outside the web root, where the granted account can read it.
  if [ "$(panel)" = hestia ]; then dir=/home/$OWNER/web/$DOMAIN/private; else dir=$HOMEDIR/obnotra-dumps; fi
  mkdir -p "$R$dir"; chown "$UIDGID" "$R$dir"; chmod 700 "$R$dir"
  file=$dir/$db-$(date +%Y%m%d-%H%M%S).sql.gz
  mysqldump --single-transaction --routines --events "$db" 2>/dev/null | gzip > "$R$file"
  [ "${PIPESTATUS[0]}" = 0 ] || { rm -f "$R$file"; fail "mysqldump failed for $db"; }
  chown "$UIDGID" "$R$file"; chmod 600 "$R$file"
  sum=$(sha256sum "$R$file" | cut -d' ' -f1); bytes=$(stat -c %s "$R$file")
  rel=${file#"$root"/}
  printf '{"ok":true,"database":%s,"path":%s,"relative":%s,"bytes":%d,"sha256":"%s"}\n' \
    "$(js "$db")" "$(js "$file")" "$(js "$rel")" "$bytes" "$sum"
}

# Through the installed key sshd runs "obnotra-agent --ssh" and hands over what obnoTra asked for;
# it is split into words here, never given to a shell.
if [ "${1:-}" = --ssh ]; then
  set -f; set -- ${SSH_ORIGINAL_COMMAND:-}; set +f
  [ "${1:-}" = obnotra-agent ] && shift
fi

c=${1:-}; shift || true
case $c in
  install) cmd_install "$*" ;;
  info) cmd_info ;;
  list) cmd_list ;;
  grant) cmd_grant "$@" ;;
  revoke) cmd_revoke "$@" ;;
  revoke-all) cmd_revoke_all ;;
  status) cmd_status "$@" ;;
  log) cmd_log "$@" ;;
  dbdump) cmd_dbdump "$@" ;;
  *) fail "unknown command: $c" ;;
esac
