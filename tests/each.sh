#!/usr/bin/env bash
# Runs the tests, each test class in a test process of its own: Mono's Windows Forms keeps state
# across the dialogs that a class shows and aborts, which can stall the dialogs of the next class.
cd "$(dirname "$0")/.." || exit 1
export TZ=Europe/Berlin   # a zone off UTC, where a time given in UTC for a local one shows
status=0
for f in tests/Backend.Tests/*Tests.cs; do
    xvfb-run -a dotnet test --no-build tests/Backend.Tests --filter "FullyQualifiedName~$(basename "$f" .cs)" || status=1
done
exit $status
