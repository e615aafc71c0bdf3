#!/bin/bash
# Starts a throwaway mosquitto for the MQTT tests (run as root; needs apt packages mosquitto, openssl, ca-certificates-mono).
# 127.0.0.1:1883 plain and anonymous; 127.0.0.1:8883 TLS with username/password, reached as "localhost" (Mono does not match IP names). Settings go to $DIR/env.
set -e
DIR=${MQTT_DIR:-/tmp/mosquitto-ci}; USER_NAME=${MQTT_USER:-miletia}; PASSWORD=${MQTT_PASSWORD:-miletia-ci}
systemctl stop mosquitto 2>/dev/null || true  # the packaged service would hold port 1883
[ -f "$DIR/mosquitto.pid" ] && kill "$(cat "$DIR/mosquitto.pid")" && sleep 1
rm -rf "$DIR" && mkdir -p "$DIR" && cd "$DIR"
# Throwaway CA, trusted system-wide (and by Mono) so clients can validate the broker; its key is deleted once used.
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=Miletia CI MQTT CA" -keyout ca.key -out ca.crt 2>/dev/null
openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout server.key -out server.csr 2>/dev/null
printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\n' > san.ext
openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 2 -extfile san.ext -out server.crt 2>/dev/null
rm ca.key
cp ca.crt /usr/local/share/ca-certificates/miletia-ci-mqtt.crt
update-ca-certificates >/dev/null 2>&1 && cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
mosquitto_passwd -b -c passwd "$USER_NAME" "$PASSWORD"
cat > mosquitto.conf <<CONF
per_listener_settings true
pid_file $DIR/mosquitto.pid
log_dest file $DIR/mosquitto.log
listener 1883 127.0.0.1
allow_anonymous true
listener 8883 127.0.0.1
certfile $DIR/server.crt
keyfile $DIR/server.key
password_file $DIR/passwd
allow_anonymous false
CONF
chown -R mosquitto: "$DIR"
mosquitto -c mosquitto.conf -d
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/8883) 2>/dev/null && break; sleep 0.2; done
(exec 3<>/dev/tcp/127.0.0.1/8883) 2>/dev/null || { cat mosquitto.log; exit 1; }
printf 'export MQTT_HOST=localhost MQTT_PORT=1883 MQTT_TLS_PORT=8883 MQTT_USER=%s MQTT_PASSWORD=%s MQTT_CA=%s\n' "$USER_NAME" "$PASSWORD" "$DIR/ca.crt" > env
