# make build: the program, its tests and the stand-ins; make test: build, then every test;
# make start: build, then start the program on this machine (see README.md).
.PHONY: build test start

build:
	$(MAKE) -C stubs
	dotnet build tests/BriveVio.Tests.csproj
	dotnet build stubs/relay/Relay.csproj

test: build
	HOME=$$(mktemp -d) stubs/sandbox.sh dotnet test --no-build tests/BriveVio.Tests.csproj

start: build
	stubs/sandbox.sh mono src/bin/Debug/net48/BriveVio.exe
