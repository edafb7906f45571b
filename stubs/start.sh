#!/usr/bin/env bash
# Starts the stand-in host on http://127.0.0.1:5080 with the review-service and licence-server stand-ins
# (127.0.0.1:5081 and :5082); Ctrl+C stops all three.
set -e
cd "$(dirname "$0")/.."
dotnet build stubs/NopHost/NopHost.csproj -v q -nologo
dotnet build stubs/ReviewsIoApi/ReviewsIoApi.csproj -v q -nologo
dotnet build stubs/LicenseServer/LicenseServer.csproj -v q -nologo
dotnet run --no-build --project stubs/ReviewsIoApi --urls http://127.0.0.1:5081 & api=$!
dotnet run --no-build --project stubs/LicenseServer --urls http://127.0.0.1:5082 & licence=$!
trap 'kill $api $licence' EXIT
dotnet run --no-build --project stubs/NopHost
