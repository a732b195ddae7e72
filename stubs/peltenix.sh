#!/bin/sh
# Stand-in for the PELTENIX program: only a process named PELTENIX that waits until it is ended.
# Under Mono, Process.ProcessName is the file name of the process's executable, so a copy of the
# system's sleep named PELTENIX is started. Prints its process id once that process runs as
# PELTENIX; end it with: kill <pid>
dir=$(mktemp -d)
cp "$(command -v sleep)" "$dir/PELTENIX"
"$dir/PELTENIX" infinity </dev/null >/dev/null 2>&1 &
pid=$!
until [ "$(readlink "/proc/$pid/exe")" = "$dir/PELTENIX" ]; do sleep 0.01; done
echo $pid
