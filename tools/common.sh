# Shared by tools/test.sh and tools/start.sh: installs what a new machine lacks and seeds the
# registry value that Windows always holds.

install_missing() {
    local missing=()
    command -v mono >/dev/null || missing+=(mono-devel)
    command -v xvfb-run >/dev/null || missing+=(xvfb xauth)
    ls /usr/lib/postgresql/*/bin/initdb >/dev/null 2>&1 || missing+=(postgresql)
    if [ ${#missing[@]} -gt 0 ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
    fi
}

# Mono's registry lacks HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Environment
# PROCESSOR_ARCHITECTURE; it is written from `uname -m` when absent.
seed_registry() {
    local root=/etc/mono/registry
    [ -w "$(dirname "$root")" ] || root="$HOME/.mono/registry"
    local dir="$root/LocalMachine/system/currentcontrolset/control/session manager/environment"
    grep -qs 'name="PROCESSOR_ARCHITECTURE"' "$dir/values.xml" && return 0
    local arch
    case "$(uname -m)" in
        x86_64) arch=AMD64 ;;
        aarch64|arm64) arch=ARM64 ;;
        i?86) arch=x86 ;;
        *) arch="$(uname -m)" ;;
    esac
    mkdir -p "$dir"
    printf '<values>\n<value name="PROCESSOR_ARCHITECTURE"\ntype="string">%s</value>\n</values>\n' "$arch" >"$dir/values.xml"
}

# Runs a WinForms program on the display there is, or on a virtual one.
with_display() {
    if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 1024x768x24" "$@"; fi
}
