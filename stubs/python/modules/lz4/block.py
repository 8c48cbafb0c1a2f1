# Empty stand-in, only for Toolchain's import test (see ../../python.exe).
