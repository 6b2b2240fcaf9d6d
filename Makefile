# Builds the plug-in, the stand-ins in stubs/, the example and the tests; runs the tests or the example.
SO = stubs/EvtanixDispatcher/libEvtanixDispatcher.so
BIN = bin/Debug/net48

.PHONY: build test run

$(SO): stubs/EvtanixDispatcher/EvtanixDispatcher.c
	gcc -shared -fPIC -O2 -o $@ $< -lpthread -lrt

build: $(SO)
	dotnet build EvtanixConnection.slnx

test: build
	xvfb-run -a dotnet test tests/EvtanixConnection.Tests.csproj --no-build

run: build
	mono stubs/Gama/$(BIN)/Gama.exe 1 & gama=$$!; sleep 1; \
	xvfb-run -a mono example/$(BIN)/Example.exe; rc=$$?; kill $$gama; exit $$rc
