#!/usr/bin/env bash
# Builds every part of the project and runs all the tests; ends with "N passed, N failed".
# Needs the packages that README.md lists (Mono, Xvfb, socat, gcc) and the .NET SDK.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$(pwd)
NUGET=${NUGET_PACKAGES:-$HOME/.nuget/packages}
RESULTS=$(mktemp -d)
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

# xunit_mono DLL: runs a net48 xunit test assembly under Mono (dotnet test on net48 hangs here).
xunit_mono() {
  mono "$NUGET/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" "$1" -noshadow -xml "$RESULTS/$(basename "$1").xml"
}

# dotnet_tests PROJECT: builds and runs a net10.0 xunit test project.
dotnet_tests() {
  dotnet test "$1" --logger "trx;LogFileName=$RESULTS/$(basename "$1" .csproj).trx"
}

status=0

# --- spUtil (002) and elbeRen (001/src/elbeRen), net48 under Mono ---
# The library (002_MiteRexDataSpUtility/src) builds through the example's and the tests' references.
dotnet build 001_ElbeRen/src/elbeRen/elbeRen.csproj || status=1
dotnet build 002_MiteRexDataSpUtility/example/SpUtilityExample.csproj || status=1
dotnet build 002_MiteRexDataSpUtility/tests/MiteRex.Data.SpUtility.Tests/MiteRex.Data.SpUtility.Tests.csproj || status=1
mono 002_MiteRexDataSpUtility/example/bin/Debug/net48/SpUtilityExample.exe || status=1
xunit_mono 002_MiteRexDataSpUtility/tests/MiteRex.Data.SpUtility.Tests/bin/Debug/net48/MiteRex.Data.SpUtility.Tests.dll || status=1

# --- SQL Server stand-in and elbeRen's tests against it ---
# The tests start the stand-in (stubs/SqlServer) on a free port and stop it; elbeRen's form needs a display.
dotnet build stubs/SqlServer/SqlServer.csproj || status=1
dotnet build 001_ElbeRen/tests/elbeRen.Tests/elbeRen.Tests.csproj || status=1
# xvfb-run runs a command, not a shell function: the function goes along as text.
export NUGET RESULTS
xvfb-run -a bash -c "$(declare -f xunit_mono)"'; xunit_mono "$1"' xunit_mono 001_ElbeRen/tests/elbeRen.Tests/bin/Debug/net48/elbeRen.Tests.dll || status=1

# --- ElbeRen (WPF program): its non-UI core, the device stand-in and their tests ---
# The tests run the device stand-in (stubs/Device) on a socat pty pair; LD_PRELOAD of ptyioctl.so
# lets the firmware code set DtrEnable/RtsEnable on a pty.
gcc -shared -fPIC -O2 -o stubs/ptyioctl/ptyioctl.so stubs/ptyioctl/ptyioctl.c -ldl || status=1
LD_PRELOAD="$ROOT/stubs/ptyioctl/ptyioctl.so" dotnet_tests 001_ElbeRen/tests/ElbeRen.Core.Tests/ElbeRen.Core.Tests.csproj || status=1

# --- ElbeRen (WPF program): the WPF-UI stand-in and the program itself (builds only: WPF needs Windows) ---
# The stand-in (stubs/Wpf.Ui) builds through the program's ProjectReference.
dotnet build 001_ElbeRen/src/ElbeRen.csproj || status=1

python3 - "$RESULTS" <<'PY'
import glob, re, sys
p = f = 0
for x in glob.glob(sys.argv[1] + "/*.xml"):
    for a in re.finditer(r'<assembly [^>]*>', open(x).read()):
        p += int(re.search(r' passed="(\d+)"', a.group()).group(1)); f += int(re.search(r' failed="(\d+)"', a.group()).group(1))
for x in glob.glob(sys.argv[1] + "/*.trx"):
    c = re.search(r'<Counters [^>]*>', open(x).read()).group()
    p += int(re.search(r' passed="(\d+)"', c).group(1)); f += int(re.search(r' failed="(\d+)"', c).group(1))
print(f"{p} passed, {f} failed")
PY
exit $status
