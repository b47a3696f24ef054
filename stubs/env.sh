# Sourced by start.sh and test.sh: builds the Windows API stand-in, makes the stand-in server's
# certificate for the market hosts and has Mono trust it, and exports what the program needs to
# find both (see README).
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
build="$root/.build"
mkdir -p "$build"
bash "$root/stubs/native/build.sh" "$build/native"
if [ ! -f "$build/standin.pfx" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$build/standin.key" -out "$build/standin.pem" \
    -subj "/CN=AStockFloatWatch stand-in $(date +%s%N)" -addext "basicConstraints=critical,CA:TRUE" \
    -addext "subjectAltName=DNS:qt.gtimg.cn,DNS:smartbox.gtimg.cn,DNS:web.ifzq.gtimg.cn,DNS:stock2.finance.sina.com.cn" 2>/dev/null
  openssl pkcs12 -export -legacy -out "$build/standin.pfx" -inkey "$build/standin.key" -in "$build/standin.pem" -passout pass:standin
fi
cert-sync --user "$build/standin.pem" >/dev/null
export LD_LIBRARY_PATH="$build/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export MONO_CONFIG="$build/native/mono.config"
export STANDIN_DATA="$root/stubs/securities.tsv" STANDIN_PFX="$build/standin.pfx" STANDIN_PFX_PASSWORD=standin
