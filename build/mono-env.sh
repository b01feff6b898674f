# The Mono environment every run and test here uses (sourced from the repository root):
# backslash paths, and the win32 stand-in mapped in through its generated MONO_CONFIG.
export MONO_IOMAP=all
export MONO_CONFIG="$PWD/stubs/win32/out/mono.config"
