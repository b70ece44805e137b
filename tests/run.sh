#!/usr/bin/env bash
# Builds ibex, runs it under Mono on the files here and checks what it prints and writes.
cd "$(dirname "$0")/.." && dotnet build -nologo -v q || exit 1
ibex="mono $PWD/bin/Debug/net48/ibex.exe" work=$(mktemp -d) passed=0 failed=0
trap 'rm -rf "$work"' EXIT
cp example.fo sqltemplate.xsl tests/doc.* "$work" && cd "$work" || exit 1
check() { # a job's name, then the commands that pass when it works
   if (eval "$2") >/dev/null 2>&1; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAILED: $1"; fi
}
text() { pdftotext "$1" - | tr -s '\n' ' '; }

check "FO file to PDF named after it, text in order" '$ibex example.fo && text example.pdf | grep "Hello from Ibex (in Times). A line in Courier."'
check "a missing FO file is logged at severe" '$ibex missing.fo | grep "^CALLBACK:.*missing.fo"'
check "no arguments show the usage" '$ibex | grep "^ibex \[options\] fo-file \[pdf-file\]"'
check "-transform with a parameter" '$ibex -transform doc.xml doc.xsl out.fo title=Hello && grep "Hello.*Text of the XML" out.fo'
check "a failed transform is logged" '$ibex -transform none.xml doc.xsl out.fo | grep -x "CALLBACK:XSLT Transformation failed."'
check "-xsl makes the PDF from the transformed XML" '$ibex -xsl doc.xsl doc.xml && text doc.pdf | grep "Text of the XML"'
check "-fonts with a pattern" '[ "$($ibex -fonts Times | tr "\n" " ")" = "Times-Roman Times-Bold Times-Italic Times-BoldItalic " ]'
check "-level info shows the info lines" '$ibex -level info -transform doc.xml doc.xsl out.fo | grep -x "CALLBACK:XSLT transform completed"'
check "-quiet hides the console, -logfile writes the log" '[ -z "$($ibex -quiet -logfile log.txt missing.fo)" ] && grep missing.fo log.txt'
check "-pdf-version" '$ibex -pdf-version 1.5 example.fo v.pdf && head -c 8 v.pdf | grep -x "%PDF-1.5"'
check "-current" 'mkdir d && cp example.fo d && $ibex -current d example.fo && text d/example.pdf | grep Courier'
check "-log-font-matching-process" '$ibex -level info -log-font-matching-process example.fo | grep -x "CALLBACK:.*courier.* Courier"'
check "every setting option takes its value" '$ibex -baseuri u -baseuri-xml u -baseuri-xsl u -quality 50 -storepngasjpeg true -pngstripalpha -line-height-normal 1.2 -max-rows-before-rendering 9 -mrbr 9 -log-font-matching-process -disable-bidi -overflow-is-hidden -page-height 20cm -webtimeout 9 -nocache -noexpand -noresolve -decimals -tiff-as-jpeg -force-svg-namespace -disable-negative-leading -msri 9 example.fo all.pdf && text all.pdf | grep Courier'
check "sqltemplate.xsl on a row of employee" 'echo "<data><emp_id>PMA42628M</emp_id><fname>Paolo</fname></data>" >row.xml && $ibex -transform row.xml sqltemplate.xsl row.fo && $ibex row.fo && text row.pdf | grep "PMA42628M Paolo"'
check "-sql without a SQL Server logs the error" '$ibex -sql -level info | grep "^CALLBACK:.*error" && [ ! -e sql.pdf ]'

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
