#!/bin/sh
# Lays out the web site in an installation made by tools/install.sh and serves it:
#   DEST/www/archive   the site: web/ of the repository, bin/ = the built assemblies (out/bin),
#                      web.config with the installation's paths and a machine key of its own,
#                      remoting.config pointed at the Attendant's port (kept once the site has one:
#                      remotingconfig.aspx edits it)
#   DEST/nginx         nginx's configuration, logs, FastCGI socket and the machine key
# then starts fastcgi-mono-server4 (the ASP.NET host) and nginx on 127.0.0.1:PORT, serving the
# site under the virtual directory /archive, until Enter or a signal.
# Usage: tools/web.sh DEST [PORT]     (PORT defaults to 8080; the Attendant's port is read from
#                                      DEST/bin/IXROREL.Svc.exe.config)
set -e
[ -f "$1/bin/IXROREL.Svc.exe.config" ] || { echo "usage: $0 DEST [PORT]  (DEST laid out by tools/install.sh)" >&2; exit 2; }
SRC=$(cd "$(dirname "$0")/.." && pwd)
DEST=$(cd "$1" && pwd)
PORT=${2:-8080}
SITE="$DEST/www/archive"
NGINX="$DEST/nginx"
ATTENDANT=$(sed -n 's/.*<channel ref="tcp" port="\([0-9]*\)".*/\1/p' "$DEST/bin/IXROREL.Svc.exe.config" | head -n 1)

mkdir -p "$SITE/bin" "$NGINX/tmp"
[ -f "$SITE/remoting.config" ] && cp "$SITE/remoting.config" "$NGINX/remoting.config.kept"
cp -R "$SRC/web/." "$SITE/"
cp "$SRC"/out/bin/*.dll "$SITE/bin/"
rm -f "$SITE"/bin/xunit.* "$SITE"/bin/BradaTro.Tests.* "$SITE"/bin/Microsoft.TestPlatform.* "$SITE"/bin/Microsoft.VisualStudio.*
if [ -f "$NGINX/remoting.config.kept" ]; then
	mv "$NGINX/remoting.config.kept" "$SITE/remoting.config"
else
	sed -i "s#127\.0\.0\.1:8085#127.0.0.1:$ATTENDANT#g" "$SITE/remoting.config"
fi

set_key() # key value: in the site's web.config
{
	sed -i -E "s#(<add +key=\"$1\" +value=\")[^\"]*#\\1$2#" "$SITE/web.config"
}
set_key SettingsDir "$DEST/settings"
set_key ProductPath "$DEST/product"
set_key TempPath "$DEST/data/TempPath"
# one machine key per installation, so that ViewState outlives a restart
[ -f "$NGINX/machinekey" ] || echo "$(od -An -N64 -tx1 /dev/urandom | tr -d ' \n') $(od -An -N32 -tx1 /dev/urandom | tr -d ' \n')" > "$NGINX/machinekey"
read VALIDATION DECRYPTION < "$NGINX/machinekey"
sed -i -e "s#VALIDATIONKEY#$VALIDATION#" -e "s#DECRYPTIONKEY#$DECRYPTION#" "$SITE/web.config"

USER_LINE=""
[ "$(id -u)" = 0 ] && USER_LINE="user root;"
cat > "$NGINX/nginx.conf" <<CONF
$USER_LINE
worker_processes 1;
pid $NGINX/nginx.pid;
error_log $NGINX/error.log;
events { worker_connections 64; }
http {
	include /etc/nginx/mime.types;
	access_log $NGINX/access.log;
	client_body_temp_path $NGINX/tmp/body;
	fastcgi_temp_path $NGINX/tmp/fastcgi;
	proxy_temp_path $NGINX/tmp/proxy;
	uwsgi_temp_path $NGINX/tmp/uwsgi;
	scgi_temp_path $NGINX/tmp/scgi;
	server {
		listen 127.0.0.1:$PORT;
		root $DEST/www;
		index browse.aspx main.aspx default.htm;
		location = / { return 302 /archive/; }
		location ~* ^/archive/(bin|App_Data)(/|\$) { return 404; }
		# what IIS hands to ASP.NET; the rest is served as files
		location ~* \.(aspx|ashx|asmx|axd|asax|ascx|config|cs)\$ {
			fastcgi_pass unix:$NGINX/fastcgi.sock;
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
		}
	}
}
CONF

rm -f "$NGINX/fastcgi.sock"
MONO_IOMAP=all fastcgi-mono-server4 /applications=/archive:"$SITE" /socket=unix:"$NGINX/fastcgi.sock" &
FASTCGI=$!
nginx -p "$NGINX" -c "$NGINX/nginx.conf" -g "daemon off;" &
NGINXPID=$!
trap 'kill $NGINXPID $FASTCGI 2>/dev/null; wait' EXIT
trap 'exit 0' INT TERM
echo "Site running at http://127.0.0.1:$PORT/archive/ (Enter or SIGTERM/SIGINT stops it)"
# without a console (stdin at its end) only a signal stops it
read dummy || wait
