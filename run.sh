#!/usr/bin/env bash
# 用法：
#   bash run.sh test    安装缺少的系统包、启动 MariaDB 并建库建表，然后构建并运行全部测试
#   bash run.sh start   同样的准备，后台启动 IMS 替身（stubs/ims_stub.py），在当前显示器上运行程序，程序退出后停止替身
set -euo pipefail
cd "$(dirname "$0")"
mode="${1:-}"
[ "$mode" = test ] || [ "$mode" = start ] || { echo "用法：bash run.sh test|start" >&2; exit 2; }

need=()
for package in mono-devel mariadb-server xvfb xauth fonts-wqy-microhei python3; do
  dpkg -s "$package" >/dev/null 2>&1 || need+=("$package")
done
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

service mariadb start >/dev/null
for _ in $(seq 1 30); do mysqladmin -uroot status >/dev/null 2>&1 && break; sleep 1; done
mysql -uroot <<'SQL'
CREATE DATABASE IF NOT EXISTS ims_dev CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS ims_prod CHARACTER SET utf8mb4;
CREATE DATABASE IF NOT EXISTS ims_test CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS 'ims'@'localhost' IDENTIFIED BY 'ims';
CREATE USER IF NOT EXISTS 'ims'@'127.0.0.1' IDENTIFIED BY 'ims';
GRANT ALL ON ims_dev.* TO 'ims'@'localhost', 'ims'@'127.0.0.1';
GRANT ALL ON ims_prod.* TO 'ims'@'localhost', 'ims'@'127.0.0.1';
GRANT ALL ON ims_test.* TO 'ims'@'localhost', 'ims'@'127.0.0.1';
SQL
for db in ims_dev ims_prod ims_test; do
  mysql -uroot "$db" < Com.Welrivex.Ims.MainForm/sql/imstask.sql
done

export LANG=zh_CN.UTF-8
dotnet build ComWelrivexIms.slnx -nologo -v q

if [ "$mode" = test ]; then
  xvfb-run -a dotnet test ComWelrivexIms.slnx --no-build -nologo
else
  # Mono 的 XIM 输入在输入中文时可能在 Xutf8LookupString 中崩溃（SIGSEGV），关闭 XIM 后不再出现
  export MONO_WINFORMS_XIM_STYLE=disabled
  python3 stubs/ims_stub.py &
  stub=$!
  trap 'kill "$stub" 2>/dev/null || true' EXIT
  mono Com.Welrivex.Ims.MainForm/bin/Debug/net48/Com.Welrivex.Ims.MainForm.exe
fi
