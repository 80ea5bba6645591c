#!/usr/bin/env bash
# Starts the example host on 127.0.0.1: the Twitter server replacement (port 8091) with a data file (the sample
# one unless another is given), fastcgi-mono-server4 (9091) and nginx (8090). Stops all of them when stopped.
set -e
cd "$(dirname "$0")/.."
data=$(realpath "${1:-stubs/TwitterServer/sample.json}")
site=$PWD/host/site
run=$(mktemp -d)
for project in src stubs/TwitterServer; do dotnet build "$project" -nologo -v q >&2; done
mkdir -p "$site/bin" "$site/_CONTROLTEMPLATES/TwitterWebPart/TwitterWebPart" "$site/_layouts/images/TwitterWebPart"
cp src/bin/Debug/net48/*.dll "$site/bin/"
cp src/TwitterWebPart/TwitterWebPartUserControl.ascx "$site/_CONTROLTEMPLATES/TwitterWebPart/TwitterWebPart/"
cp src/Images/TwitterWebPart/*.png "$site/_layouts/images/TwitterWebPart/"
cat > "$run/nginx.conf" <<CONF
daemon off;
pid $run/nginx.pid;
error_log $run/nginx.log;
events {}
http {
  access_log off;
  client_body_temp_path $run; fastcgi_temp_path $run; proxy_temp_path $run; uwsgi_temp_path $run; scgi_temp_path $run;
  server {
    listen 127.0.0.1:8090;
    root $site;
    index Default.aspx;
    location / {
      fastcgi_pass 127.0.0.1:9091;
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
    }
  }
}
CONF
trap 'kill $(jobs -p) 2>/dev/null' EXIT
trap exit INT TERM
mono stubs/TwitterServer/bin/Debug/net48/TwitterServer.exe 8091 "$data" > "$run/twitter.log" 2>&1 &
fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:9091 > "$run/fastcgi.log" 2>&1 &
nginx -c "$run/nginx.conf" &
echo "http://127.0.0.1:8090/Default.aspx"
wait
