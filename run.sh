#!/usr/bin/env bash
# Builds the updater and either runs its tests ("bash run.sh test") or starts it with the device
# stand-in plugged in ("bash run.sh start [device.py options]"). Installs Mono, Xvfb and libgdiplus
# with apt-get where they are missing.
set -euo pipefail
cd "$(dirname "$0")"

packages="mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth"
if ! dpkg -s $packages > /dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $packages
fi
# Lets Mono's SerialPort open the stand-in's pseudo-terminal (see stubs/ptymodem.c).
gcc -shared -fPIC -o stubs/ptymodem.so stubs/ptymodem.c -ldl
export LD_PRELOAD="$PWD/stubs/ptymodem.so"

case "${1:-}" in
    test)
        dotnet build tests/Updater.Tests -c Release
        runner="$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')"
        xvfb-run -a mono "$runner/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
            tests/Updater.Tests/bin/Release/net48/Updater.Tests.dll -parallel none
        ;;
    start)
        shift
        dotnet build src -c Release
        # The device's port link, its PnP line and what is written to it live in run/.
        mkdir -p run && cd run
        python3 ../stubs/device.py "$@" &
        trap "kill $!" EXIT
        until [ -e Win32_PnPEntity.txt ]; do sleep 0.1; done
        if [ -n "${DISPLAY:-}" ]; then
            mono ../src/bin/Release/net48/Updater.exe
        else
            xvfb-run -a mono ../src/bin/Release/net48/Updater.exe
        fi
        ;;
    *)
        echo "usage: bash run.sh test | start [--board N --boot1 V --boot2 V --system V --com N --store DIR]" >&2
        exit 2
        ;;
esac
