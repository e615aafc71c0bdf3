# Shared helpers for the macOS shell tool stand-ins: facts of the Linux machine they run on.
model_id() { cat /sys/class/dmi/id/product_name 2>/dev/null || echo "$(uname -s)$(uname -m)"; }
vendor() { cat /sys/class/dmi/id/sys_vendor 2>/dev/null || echo "$(uname -s)"; }
serial() { cat /sys/class/dmi/id/product_serial 2>/dev/null || cut -c1-12 /etc/machine-id | tr a-z A-Z; }
uuid() { cat /sys/class/dmi/id/product_uuid 2>/dev/null || sed 's/^\(.\{8\}\)\(.\{4\}\)\(.\{4\}\)\(.\{4\}\)\(.\{12\}\).*/\1-\2-\3-\4-\5/' /etc/machine-id | tr a-z A-Z; }
cpu_field() { grep -m1 "^$1" /proc/cpuinfo | sed 's/^[^:]*:[ \t]*//'; }
os_field() { . /etc/os-release; eval echo "\$$1"; }
