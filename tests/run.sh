#!/usr/bin/env bash
# Тесты SelsaFen: сборка в обычной сети, запуск только в отдельном сетевом пространстве имён.
# UdpService шлёт broadcast на все интерфейсы, кроме loopback; здесь это одна пара veth с адресом
# 10.77.0.1/24, так что пакеты возвращаются к сокетам этой же машины и никуда не уходят.
# Если пространство имён создать нельзя, скрипт падает и тестов в сети машины не запускает.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build SelsaFen.Tests.csproj

# Кэш объявлений (LocalApplicationData) — во временной папке, а не в домашней
XDG_DATA_HOME="$(mktemp -d)"
export XDG_DATA_HOME

unshare -n bash -euo pipefail -c '
    export SELSAFEN_TEST_NETNS=1
    ip link set lo up
    ip link add veth0 type veth peer name veth1
    ip addr add 10.77.0.1/24 dev veth0
    ip link set veth0 up
    ip link set veth1 up
    exec dotnet test SelsaFen.Tests.csproj --no-build
'
