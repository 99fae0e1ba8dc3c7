#!/usr/bin/env bash
# Installs what the build needs (idempotently), builds, and then either runs the tests or starts the program.
#   ./run.sh test    install, build, run the xunit tests under the 32-bit Mono
#   ./run.sh start   install, build, start the dialog (commands on standard input: see the README)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
case "$(dpkg --print-architecture)" in
	arm64) arch=armhf ;;
	amd64) arch=i386 ;;
	*) arch=$(dpkg --print-architecture) ;;
esac
mono32=${MONO32_DIR:-/opt/mono32-$arch}
log=/tmp/mono32-install.log

install()
{
	if [ -x "$mono32/usr/bin/mono-sgen" ] && [ -d /usr/lib/mono/4.5 ] && command -v dotnet >/dev/null; then
		return
	fi
	echo "installing the 32-bit Mono ($arch) into $mono32 (log: $log)" >&2
	{
		dpkg --add-architecture "$arch"
		apt-get update
		DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete "libc6:$arch" "libgcc-s1:$arch" "zlib1g:$arch" "libgssapi-krb5-2:$arch"
		tmp=$(mktemp -d)
		(cd "$tmp" && apt-get download "mono-runtime-sgen:$arch" "mono-runtime-common:$arch")
		mkdir -p "$mono32"
		for deb in "$tmp"/*.deb; do dpkg-deb -x "$deb" "$mono32"; done
		sed -i "s|\$mono_libdir/|$mono32/usr/lib/|g" "$mono32/etc/mono/config"
		rm -rf "$tmp"
	} >"$log" 2>&1 || { tail -n 30 "$log" >&2; exit 1; }
}

mono()
{
	MONO_IOMAP=all "$mono32/usr/bin/mono-sgen" --config "$mono32/etc/mono/config" "$@"
}

install
[ "${1:-}" = install ] && exit 0

# The build lists the externs that the link step leaves unbound; the start shows the build only when it fails.
if [ "${1:-}" = start ]; then
	dotnet build "$here/tests/AlberoBootloaderUBL.Tests.csproj" -nologo >/tmp/albero-build.log 2>&1 || { cat /tmp/albero-build.log; exit 1; }
else
	dotnet build "$here/tests/AlberoBootloaderUBL.Tests.csproj" -nologo
fi
case "${1:-}" in
	test)
		runner=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
		set +e
		results=$here/tests/bin/results.xml
		mono "$runner" "$here/tests/bin/Debug/net48/AlberoBootloaderUBL.Tests.dll" -noshadow -noappdomain -parallel none -xml "$results" | tee /tmp/xunit.out
		rc=${PIPESTATUS[0]}
		set -e
		# The tests take the program's standard output while they run, so failures are printed again from the results.
		python3 -c 'import sys, xml.etree.ElementTree as E
for t in E.parse(sys.argv[1]).iter("test"):
	if t.get("result") != "Pass": print("FAILED:", t.get("name"), "\n", t.findtext(".//message"), "\n", t.findtext(".//stack-trace"))' "$results" || true
		summary=$(grep -E 'Total: [0-9]+' /tmp/xunit.out | tail -n 1)
		total=$(sed -E 's/.*Total: ([0-9]+).*/\1/' <<<"$summary")
		failed=$(( $(sed -E 's/.*Failed: ([0-9]+).*/\1/' <<<"$summary") + $(sed -E 's/.*Errors: ([0-9]+).*/\1/' <<<"$summary") ))
		skipped=$(sed -E 's/.*Skipped: ([0-9]+).*/\1/' <<<"$summary")
		echo "$(( ${total:-0} - failed - ${skipped:-0} )) passed, $failed failed"
		exit $rc
		;;
	start)
		mono "$here/src/bin/Debug/net48/AlberoBootloaderUBL.exe"
		;;
esac
