# Checks each job through the built Program.exe as a user starts it.
openbox &
dotnet build -nologo -v q || exit 1
P=$PWD/bin/Debug/net48/Program.exe T=$(mktemp -d) p=0 f=0
export XDG_DATA_HOME=$T
d="$T/Spell 工作台"
printf '#!/bin/sh\nprintf "%%s|" "$@" >"$0.out"\n' >$T/core
chmod +x $T/core
t() { if [ $? = 0 ]; then p=$((p+1)); else f=$((f+1)); echo "FAILED: $1"; fi; }
# Waits 20 s at most for $1; with $2 presses Enter.
poll() { for i in {1..40}; do eval "$1" >/dev/null && return; [ "$2" ] && xdotool search --name Spell windowfocus --sync key Return 2>/dev/null; sleep .5; done; false; }
gone() { ! kill -0 $u 2>/dev/null; }

mono $P --app $T/nocore & u=$!
poll 'xdotool search --name nocore' key && [ ! -e "$d" ]; t "missing core"
w=$(xdotool search --name Spell | head -1); xdotool windowminimize $w
mono $P --activate && poll '[ "$(xdotool getactivewindow)" = $w ]'; t activate
kill $u; wait $u
! mono $P --activate; t "none open"

mono $P --app $T/core & u=$!
poll gone key && cmp $T/core "$d/魔核.exe" && poll '[ -e "$d/魔核.exe.out" ]'; t install
mono "$d/Spell 工作台.exe" x "a b" && poll 'grep -qx "x|a b|" "$d/魔核.exe.out"'; t shell
cp $P "$T/Spell 工作台.exe"
timeout 20 mono "$T/Spell 工作台.exe"; t "shell, no core"

timeout 20 mono $P --shot $T/a.png && grep -q PNG $T/a.png; t screenshot
rm -r "$d"; mono $P --preview --app $T/core & u=$!
poll gone key && [ ! -e "$d" ]; t preview
timeout 20 mono $P --preview --phase upgrade --shot $T/b.png && ! cmp -s $T/a.png $T/b.png; t phase

echo old >$T/tgt; sleep 60 & n=$!
mono $P --upgrade $T/core --to $T/tgt --pid $n & u=$!
poll 'xdotool search --name Spell'; sleep 1
grep -q old $T/tgt && kill $n && poll gone && cmp $T/core $T/tgt && poll '[ -e $T/tgt.out ]'; t upgrade

echo "$p passed, $f failed"
[ $f = 0 ]
