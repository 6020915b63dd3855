#!/bin/sh
# 替身（stand-in）：游戏版本服务器和 CDN 在此无法访问，本脚本只在 127.0.0.1 上用 HTTP 提供 stubs/version-server/ 目录：
# get_version_data.php 返回 {"status":0,"data":"<版本>"}，load/<版本>/game/app/game.swf 与 trunk/client/app/game.swf 为空白占位文件。
exec python3 -m http.server "${1:-8765}" --bind 127.0.0.1 --directory "$(dirname "$0")/version-server"
