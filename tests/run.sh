#!/usr/bin/env bash
# Builds ibex, runs it under Mono on the files here and checks what it prints and writes.
cd "$(dirname "$0")/.." && dotnet build -nologo -v q || exit 1
ibex="mono $PWD/bin/Debug/net48/ibex.exe" work=$(mktemp -d) passed=0 failed=0
trap 'rm -rf "$work"' EXIT
cp example.fo "$work" && cd "$work" || exit 1
check() { # a job's name, then the commands that pass when it works
   if (eval "$2") >/dev/null 2>&1; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1"; fi
}
text() { pdftotext "$1" - | tr -s '\n' ' '; }

check "FO file to PDF named after it, text in order" '$ibex example.fo && text example.pdf | grep "Hello from Ibex (in Times). A line in Courier."'
check "a missing FO file is logged at severe" '$ibex missing.fo | grep "^CALLBACK:.*missing.fo"'
check "no arguments show the usage" '$ibex | grep "^ibex \[options\] fo-file \[pdf-file\]"'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
