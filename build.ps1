# Builds PritaLix-Setup.exe with the app it installs embedded as its payload,
# and the stand-ins from stubs/ that let it run on Linux under Mono.
# Run: dotnet tool restore; dotnet pwsh ./build.ps1
$ErrorActionPreference = 'Stop'
$PSNativeCommandUseErrorActionPreference = $true
Set-Location $PSScriptRoot
$build = New-Item -ItemType Directory -Force build

# The shell's link object, reached by Mono through libole32.so.
gcc -shared -fPIC -O2 -Wall -o build/libole32.so stubs/ole32.c

# The app (stand-in), raw-deflated as Installer.ExtractPayload reads it.
dotnet build stubs/PritaLix -c Release -o build/PritaLix
$in = [IO.File]::OpenRead("$build/PritaLix/PritaLix.exe")
$out = [IO.File]::Create("$build/PritaLix.exe.deflate")
$deflate = [IO.Compression.DeflateStream]::new($out, [IO.Compression.CompressionLevel]::Optimal)
$in.CopyTo($deflate)
$deflate.Dispose(); $out.Dispose(); $in.Dispose()

# The setup program, which embeds build/PritaLix.exe.deflate.
dotnet build src -c Release -o build
