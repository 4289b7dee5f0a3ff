# Sourced by tests/run and stubs/run-tray, with $out set to the build output to run from: builds
# the Windows stand-ins when missing, and puts them, Notepad's stand-in and the native libraries
# of Whisper.net and LLamaSharp for this machine's architecture where Mono looks for them.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
if [ ! -f "$stubs/bin/libwinmm.so" ] || [ "$stubs/win32.c" -nt "$stubs/bin/libwinmm.so" ]; then
    mkdir -p "$stubs/bin"
    gcc -shared -fPIC -O2 -Wall -o "$stubs/bin/libuser32.so" "$stubs/win32.c" -lpthread
    cp "$stubs/bin/libuser32.so" "$stubs/bin/libwinmm.so"
fi
case "$(uname -m)" in
    aarch64|arm64) arch=linux-arm64; llama=native ;;
    *) arch=linux-x64; llama=native/avx2 ;;
esac
export LD_LIBRARY_PATH="$stubs/bin:$out/runtimes/$arch:$out/runtimes/$arch/$llama${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export PATH="$stubs:$PATH"
