#!/usr/bin/env bash
# Builds the setup and the client stand-in into one package folder, then runs each job through
# 安装.exe under Mono as a user would, each in its own temp folder with its own HOME and TMPDIR.
# Ends with the line "N passed, N failed".
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
out=$(mktemp -d)
xvfb=
trap '[ -n "$xvfb" ] && kill $xvfb; rm -rf "$out"' EXIT
pkg=$out/pkg
dotnet build "$root/QuareraSetupLite.csproj" -nologo -v q -o "$pkg" || exit 1
dotnet build "$root/stubs/Client.csproj" -nologo -v q -o "$pkg" || exit 1
client=VALLANIA.exe

Xvfb -displayfd 3 -screen 0 1024x768x24 3>"$out/display" 2>/dev/null &
xvfb=$!
wait_for() { local i; for i in $(seq 100); do "$@" >/dev/null && return 0; sleep 0.2; done; return 1; }
wait_for test -s "$out/display" || exit 1
export DISPLAY=:$(head -n 1 "$out/display")

# A fresh test folder: package folder, working directory, HOME and TMPDIR.
fresh() {
    t=$(mktemp -d "$out/t.XXXX")
    mkdir -p "$t/pkg" "$t/work" "$t/home" "$t/tmp"
    cp "$pkg/安装.exe" "$t/pkg/"
    inst=$t/home/.local/share/Programs/QuareraAI
    reg=$t/home/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/quareraai/values.xml
}
with_client() { cp "$pkg"/VALLANIA.* "$t/pkg/"; }
setup() { (cd "$t/work" && HOME=$t/home TMPDIR=$t/tmp MONO_IOMAP=all exec mono "$t/pkg/安装.exe" "$@"); }
reg_value() { sed -n "/name=\"$1\"/{n;s/^type=\"string\">\(.*\)<\/value>$/\1/p}" "$reg" | sed 's/&quot;/"/g'; }
started_in() { [ "$(cat "$1/started.txt" 2>/dev/null)" = "$1" ]; }
# The visible window whose title is exactly $1 (xdotool's own search does not match CJK titles).
window() {
    local w
    for w in $(xdotool search --onlyvisible --name . 2>/dev/null); do
        [ "$(xdotool getwindowname "$w" 2>/dev/null)" = "$1" ] && { echo "$w"; return 0; }
    done
    return 1
}
click() { xdotool mousemove --window "$(window "$1")" "$2" "$3" click 1; }
install_button() { click "VALLANIA 安装程序" 415 269; }

test_auto_install() {
    with_client
    echo log > "$t/pkg/client.log"
    mkdir -p "$t/pkg/a/b" "$inst"
    echo deep > "$t/pkg/a/b/deep.txt"
    echo old > "$inst/stale.txt"
    setup /auto
    wait_for started_in "$inst"
    [ -f "$inst/a/b/deep.txt" ]
    [ -f "$inst/$client" ]
    [ ! -e "$inst/client.log" ]
    [ ! -e "$inst/安装.exe" ]
    [ ! -e "$inst/stale.txt" ]
    local script=$inst/卸载VALLANIA.cmd
    iconv -f CP936 -t UTF-8 "$script" | grep -q "正在卸载"
    iconv -f CP936 -t UTF-8 "$script" | grep -qF "Remove-Item -LiteralPath '$t/home/.local/share/Programs\\QuareraAI'"
    [ "$(reg_value InstallLocation)" = "$t/home/.local/share/Programs\\QuareraAI" ]
    [ "$(reg_value UninstallString | tr -d '"' | tr '\\' /)" = "$script" ]
    [ ! -e "$t/tmp/quarera_setup_err.txt" ]
}

test_auto_without_client() {
    setup /auto
    [ ! -e "$inst" ]
    [ ! -e "$reg" ]
    grep -q "找不到程序文件" "$t/tmp/quarera_setup_err.txt"
}

test_uninstall_starts_script() {
    with_client
    setup /auto
    wait_for started_in "$inst"
    # cmd.exe is Windows' own: a shell script stands in for the .cmd that the registry names.
    local script
    script=$(reg_value UninstallString | tr -d '"' | tr '\\' /)
    printf '#!/bin/sh\npwd > "%s/uninstalled"\n' "$t" > "$script"
    chmod +x "$script"
    setup /uninstall
    wait_for test -s "$t/uninstalled"
    [ "$(cat "$t/uninstalled")" = "$inst" ]
}

test_window_install() {
    with_client
    setup & local pid=$!
    wait_for window "VALLANIA 安装程序"
    install_button
    wait_for started_in "$inst"
    wait_for eval "! kill -0 $pid 2>/dev/null"
}

test_window_failure_then_cancel() {
    setup & local pid=$!
    wait_for window "VALLANIA 安装程序"
    install_button
    wait_for window "安装失败"
    click "OK" 10 10
    wait_for eval '! window 安装失败 >/dev/null'
    # A second click shows the box again only if the failure enabled the button again.
    install_button
    wait_for window "安装失败"
    click "OK" 10 10
    wait_for eval '! window 安装失败 >/dev/null'
    click "取消" 10 10
    wait_for eval "! kill -0 $pid 2>/dev/null"
    [ ! -e "$inst" ]
}

passed=0
failed=0
for name in test_auto_install test_auto_without_client test_uninstall_starts_script \
            test_window_install test_window_failure_then_cancel; do
    fresh
    (set -e; $name)
    if [ $? -eq 0 ]; then
        passed=$((passed + 1)); echo "ok $name"
    else
        failed=$((failed + 1)); echo "FAILED $name"
        pkill -f "$t/pkg/安装.exe" 2>/dev/null
    fi
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
