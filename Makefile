# `make test` builds the agent, its tests and the stand-ins in stubs/, then runs the tests;
# `make start PRODUCT=name` runs the agent (no PRODUCT: the default pipe names).
PACKAGES := $(shell dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
export SAFEERASE_STUB_ROOT ?= $(CURDIR)/stubroot
export LD_LIBRARY_PATH := $(CURDIR)/stubs:$(LD_LIBRARY_PATH)
export PATH := $(CURDIR)/stubs:$(PATH)

.PHONY: build test start

stubs/lib%.so: stubs/%.c stubs/utf16.h
	gcc -shared -fPIC -O2 -Wall -o $@ $<

build: stubs/libSafeEraseEngine.so stubs/librstrtmgr.so
	dotnet build tests -c Release

test: build
	mono $(PACKAGES)xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Release/net48/SafeEraseAgent.Tests.dll

start: build
	mkdir -p $(SAFEERASE_STUB_ROOT)
	mono src/bin/Release/net48/SafeEraseAgent.exe $(PRODUCT)
