#!/usr/bin/env bash
# Builds the game and runs each test in a process of its own: the engine stand-in keeps one world
# per process, as each start of the game is one process. Prints "N passed, N failed" and exits 1
# when a test fails.
set -uo pipefail
cd "$(dirname "$0")/.."
project=tests/Game.Tests/Game.Tests.csproj
rm -rf TestResults && mkdir -p TestResults
dotnet build "$project" || exit 1
dotnet test "$project" --no-build --list-tests | sed -n 's/^    //p' > TestResults/list.txt
xargs -P "${TEST_JOBS:-3}" -I{} sh -c 'timeout 900 dotnet test "$0" --no-build --filter "FullyQualifiedName={}" --blame-hang-timeout 5m --logger "trx;LogFileName={}.trx" --results-directory TestResults > "TestResults/{}.log" 2>&1' "$project" < TestResults/list.txt

python3 - <<'PY'
import glob, re, sys
names = [l.strip() for l in open('TestResults/list.txt') if l.strip()]
passed = failed = 0
for name in names:
    try:
        counters = dict(re.findall(r'(\w+)="(\d+)"', re.search(r'<Counters [^>]*', open('TestResults/%s.trx' % name, encoding='utf-8').read()).group(0)))
        ok = int(counters.get('passed', 0)) == 1 and int(counters.get('failed', 0)) == 0
    except (OSError, AttributeError):
        ok = False
    if ok:
        passed += 1
    else:
        failed += 1
        print('FAILED ' + name)
        print(''.join(open('TestResults/%s.log' % name, encoding='utf-8', errors='replace').readlines()[-40:]))
print(f'{passed} passed, {failed} failed')
sys.exit(1 if failed or not names else 0)
PY
