#!/usr/bin/env bash
# Builds the site, creates its database from the schema when it is missing, and serves it on
# 127.0.0.1:${PORT:-8080} with fastcgi-mono-server4 behind nginx, until stopped (Ctrl+C).
set -euo pipefail
web=$(cd "$(dirname "$0")" && pwd)
port=${PORT:-8080}
run=$web/obj/run
mkdir -p "$run/tmp" "$run/nginx"

dotnet build "$web/Web.csproj" -nologo -v q
[ -f "$web/App_Data/site.db" ] || python3 -c "import sqlite3, sys; sqlite3.connect(sys.argv[1]).executescript(open(sys.argv[2]).read())" "$web/App_Data/site.db" "$web/App_Data/schema.sql"

cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
    access_log off;
    client_body_temp_path $run/nginx;
    fastcgi_temp_path $run/nginx;
    client_max_body_size 4m;
    types { image/gif gif; image/jpeg jpg; text/css css; application/javascript js; }
    server {
        listen 127.0.0.1:$port;
        root $web;
        location ~* ^/(bin|obj|App_Data)(/|$) { deny all; }
        location ~* \.(csproj|sh)$ { deny all; }
        location / {
            index index.aspx;
            fastcgi_index index.aspx;
            fastcgi_pass 127.0.0.1:$((port + 1));
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_param SCRIPT_NAME \$fastcgi_script_name;
            fastcgi_param PATH_INFO "";
            fastcgi_param REQUEST_METHOD \$request_method;
            fastcgi_param CONTENT_TYPE \$content_type;
            fastcgi_param CONTENT_LENGTH \$content_length;
            fastcgi_param QUERY_STRING \$query_string;
            fastcgi_param REQUEST_URI \$request_uri;
            fastcgi_param SERVER_NAME \$server_name;
            fastcgi_param SERVER_PORT \$server_port;
            fastcgi_param SERVER_PROTOCOL \$server_protocol;
            fastcgi_param REMOTE_ADDR \$remote_addr;
        }
    }
}
CONF

cd "$web"
TMPDIR=$run/tmp fastcgi-mono-server4 /applications=/:"$web" /socket=tcp:127.0.0.1:$((port + 1)) </dev/null > "$run/mono.log" 2>&1 &
mono=$!
trap 'kill $mono 2>/dev/null' EXIT
nginx -p "$run" -c "$run/nginx.conf"
