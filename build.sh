#!/usr/bin/env bash
# Installs what is missing, builds the plug-in, the stand-ins, the example and the tests, lays out
# the stand-ins under build/ (a new one each time), then:
#   ./build.sh test    runs the tests
#   ./build.sh start   starts the example (commands on stdin; "help" lists them)
set -euo pipefail
cd "$(dirname "$0")"
root=$PWD

need=()
command -v mono > /dev/null || need+=(mono-devel)
command -v extract_chmLib > /dev/null || need+=(libchm-bin)
command -v chmcmd > /dev/null || need+=(fp-utils)
command -v gcc > /dev/null || need+=(gcc)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" > /dev/null
fi

dotnet build IviNetSource.sln -nologo -v q -clp:ErrorsOnly

# The stand-ins' files: the VISA library, the IVI.NET root with its configuration store, the shared
# components and the simulated driver with its help file, and the registry value naming that root.
rm -rf build
mkdir -p build/native build/chm build/ivi/Drivers/SimDmm "build/ivi/IviFoundationSharedComponents 1.0" \
    build/registry/LocalMachine/software/ivi build/home
gcc -shared -fPIC -Wall -o build/native/libvisa32.Dll.so stubs/visa/visa32.c
cp -r stubs/SimDmm/help/. build/chm/
(cd build/chm && chmcmd SimDmm.hhp > /dev/null 2>&1)
cp stubs/ivi/IviConfigurationStore.xml build/ivi/
cp stubs/SimDmm/bin/Debug/net48/SimDmm.dll stubs/SimDmm/bin/Debug/net48/SimDmm.xml build/chm/SimDmm.chm build/ivi/Drivers/SimDmm/
cp stubs/Ivi.Driver/bin/Debug/net48/Ivi.Driver.dll stubs/Ivi.Driver/bin/Debug/net48/Ivi.Driver.xml "build/ivi/IviFoundationSharedComponents 1.0/"
printf '<values>\n<value name="IviNetStandardRootDir"\ntype="string">%s</value>\n</values>\n' "$root/build/ivi" \
    > build/registry/LocalMachine/software/ivi/values.xml

# The settings that point the plug-in and the stand-ins at them.
export MONO_REGISTRY_PATH="$root/build/registry"
export MONO_IOMAP=all
export PATH="$root/stubs/hh:$PATH"
export LD_LIBRARY_PATH="$root/build/native${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export VISA_SIM_FILE="$root/stubs/visa/instruments.txt"
export XDG_DATA_HOME="$root/build/home"

case "${1:-}" in
    test) dotnet test tests/IviNetSource.Tests.csproj --no-build -nologo ;;
    start) exec mono example/bin/Debug/net48/IviNetExample.exe ;;
    *) echo "usage: ./build.sh test|start" >&2; exit 2 ;;
esac
