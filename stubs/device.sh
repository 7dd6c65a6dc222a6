#!/bin/bash
# Stand-in for the caller-ID serial device: runs the command given with a socat pseudo-terminal
# pair whose one end is the PortName of src/App.config and whose other end, PortName.line, is
# the telephone line's side. modemlines.so (built here from modemlines.c) is preloaded so that
# Mono's SerialPort.Open accepts the pseudo-terminal. socat is ended when the command ends.
here=$(cd "$(dirname "$0")" && pwd)
port=$(sed -n 's/.*key="PortName" value="\([^"]*\)".*/\1/p' "$here/../src/App.config")
[ "$here/modemlines.so" -nt "$here/modemlines.c" ] || gcc -shared -fPIC -o "$here/modemlines.so" "$here/modemlines.c" -ldl || exit 1
if [ ! -e "$port" ]; then
	socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link="$port.line" &
	trap "kill $!; wait $!" EXIT
	while [ ! -e "$port" ] || [ ! -e "$port.line" ]; do sleep 0.1; done
fi
LD_PRELOAD="$here/modemlines.so${LD_PRELOAD:+:$LD_PRELOAD}" "$@"
