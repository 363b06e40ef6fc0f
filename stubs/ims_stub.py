#!/usr/bin/env python3
"""IMS 开放平台的本机替身（stand-in），不是真实服务器。

按客户端代码（ImsHttp、ImsProductionClient、ImsTokenProvider、model/、ImsErrorCode）发送和读取的内容实现：
认证授权、按快照分页查询排产明细、提交生产完成。排产明细来自同目录的 ims_data.json，
运行期间的更改（剩余数量、明细版本）只保存在内存中。只用 Python 3 标准库，仅绑定 127.0.0.1。

用法：python3 stubs/ims_stub.py [端口] [--app-id ID] [--app-secret SECRET]
                                [--expires-in 秒] [--snapshot-seconds 秒] [--data 文件]
"""
import argparse
import copy
import json
import math
import os
import secrets
import threading
import time
from datetime import datetime, timedelta
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

TOKEN_PATH = "/ims-boot/sys/oauth/token"
SCHEDULE_PATH = "/ims-boot/mrp/imsMrpProductionOrder/scheduleDetails"
COMPLETE_PATH = "/ims-boot/mrp/imsMrpProductionOrder/completeDetails"
MAX_COMPLETE_ITEMS = 100
TIME_FORMAT = "%Y-%m-%d %H:%M:%S"


class ImsError(Exception):
    """以 HTTP 状态码和 IMS 错误码回复的失败。"""

    def __init__(self, status, error_code, message):
        super().__init__(message)
        self.status = status
        self.error_code = error_code
        self.message = message


def bad_request(message):
    return ImsError(400, "INVALID_PARAMETER", message)


class ImsState:
    """替身的内存数据：当前排产明细、已发放的授权码和快照。"""

    def __init__(self, records, app_id, app_secret, expires_in, snapshot_seconds):
        self.records = records
        self.app_id = app_id
        self.app_secret = app_secret
        self.expires_in = expires_in
        self.snapshot_seconds = snapshot_seconds
        self.tokens = {}
        self.snapshots = {}
        self.lock = threading.Lock()

    def issue_token(self, body):
        if body.get("appId") != self.app_id or body.get("appSecret") != self.app_secret:
            raise ImsError(401, "UNAUTHORIZED", "appId 或 appSecret 错误")
        token = secrets.token_hex(16)
        self.tokens[token] = time.time() + self.expires_in
        return {"token": token, "expires_in": self.expires_in}

    def check_token(self, token):
        expires = self.tokens.get(token or "")
        if expires is None or expires <= time.time():
            self.tokens.pop(token or "", None)
            raise ImsError(401, "UNAUTHORIZED", "授权码无效或已过期")

    def schedule_page(self, query):
        page_no = parse_int(query, "pageNo")
        page_size = parse_int(query, "pageSize")
        if page_no < 1:
            raise bad_request("pageNo 必须从 1 开始")
        if page_size < 1 or page_size > 1000:
            raise bad_request("pageSize 必须在 1 至 1000 之间")
        snapshot_id = query.get("snapshotId", "")
        now = time.time()
        for key in [k for k, s in self.snapshots.items() if s["expires"] <= now]:
            del self.snapshots[key]
        if not snapshot_id:
            if page_no != 1:
                raise bad_request("首次请求只能读取第 1 页，后续页必须携带 snapshotId")
            snapshot = self.take_snapshot(query.get("startDate", ""), now)
        else:
            snapshot = self.snapshots.get(snapshot_id)
            if snapshot is None:
                raise ImsError(410, "SNAPSHOT_EXPIRED", "快照不存在或已过期，请从第 1 页重新读取")
        records = snapshot["records"]
        total = len(records)
        pages = math.ceil(total / page_size)
        has_next = page_no < pages
        return {
            "snapshotId": snapshot["id"],
            "snapshotTime": snapshot["snapshotTime"],
            "expiresAt": snapshot["expiresAt"],
            "beginDate": snapshot["beginDate"],
            "endDate": snapshot["endDate"],
            "total": total,
            "pageNo": page_no,
            "pageSize": page_size,
            "pages": pages,
            "hasNext": has_next,
            "nextPageNo": page_no + 1 if has_next else None,
            "records": records[(page_no - 1) * page_size:page_no * page_size],
        }

    def take_snapshot(self, start_date, now):
        if start_date:
            try:
                datetime.strptime(start_date, "%Y-%m-%d")
            except ValueError:
                raise bad_request("startDate 必须为 yyyy-MM-dd 格式")
        records = [copy.deepcopy(r) for r in self.records
                   if not start_date or (r.get("scheduleDate") or "") >= start_date]
        dates = sorted(r["scheduleDate"] for r in records if r.get("scheduleDate"))
        taken = datetime.fromtimestamp(now)
        snapshot = {
            "id": secrets.token_hex(12),
            "records": records,
            "expires": now + self.snapshot_seconds,
            "snapshotTime": taken.strftime(TIME_FORMAT),
            "expiresAt": (taken + timedelta(seconds=self.snapshot_seconds)).strftime(TIME_FORMAT),
            "beginDate": dates[0] if dates else None,
            "endDate": dates[-1] if dates else None,
        }
        self.snapshots[snapshot["id"]] = snapshot
        return snapshot

    def complete(self, body):
        items = body.get("items") if isinstance(body, dict) else None
        if not isinstance(items, list) or not items:
            raise bad_request("items 不能为空")
        if len(items) > MAX_COMPLETE_ITEMS:
            raise bad_request("单次最多提交 %d 条" % MAX_COMPLETE_ITEMS)
        results = [self.complete_item(item if isinstance(item, dict) else {}) for item in items]
        failed = sum(1 for r in results if r["errorCode"])
        return {"successCount": len(results) - failed, "failedCount": failed, "items": results}

    def complete_item(self, item):
        order_id = item.get("productionOrderId")
        line_id = item.get("planLineId")
        qty = item.get("completedQty")
        valid_qty = isinstance(qty, int) and not isinstance(qty, bool)
        record = next((r for r in self.records
                       if r.get("productionOrderId") == order_id and r.get("planLineId") == line_id), None)
        if record is None:
            error = ("DETAILNOTFOUND", "生产明细记录不存在")
        elif (record.get("remainingQty") or 0) <= 0:
            error = ("ALREADY_COMPLETED", "计划行已完成")
        elif item.get("detailVersion") != record.get("detailVersion"):
            error = ("VERSION_CONFLICT", "排产明细已更新，请重新获取最新明细后再提交")
        elif not valid_qty or qty <= 0:
            error = ("INVALID_QTY", "completedQty 不是有效的正整数")
        elif qty > record["remainingQty"]:
            error = ("EXCEEDSREMAININGQTY", "完成数量超出剩余可完成数量 %d" % record["remainingQty"])
        else:
            record["remainingQty"] -= qty
            record["detailVersion"] = secrets.token_hex(8)
            record["updatedAt"] = datetime.now().strftime(TIME_FORMAT)
            return {"productionOrderId": order_id, "planLineId": line_id, "successQty": qty,
                    "failedQty": 0, "errorCode": None, "message": "提交成功"}
        return {"productionOrderId": order_id, "planLineId": line_id, "successQty": 0,
                "failedQty": qty if valid_qty else 0, "errorCode": error[0], "message": error[1]}


def parse_int(query, name):
    try:
        return int(query.get(name, ""))
    except ValueError:
        raise bad_request("%s 必须为整数" % name)


def make_handler(state):
    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            self.handle_request("GET")

        def do_POST(self):
            self.handle_request("POST")

        def handle_request(self, method):
            url = urlparse(self.path)
            try:
                with state.lock:
                    if method == "POST" and url.path == TOKEN_PATH:
                        result = state.issue_token(self.read_json())
                    elif method == "GET" and url.path == SCHEDULE_PATH:
                        state.check_token(self.headers.get("X-Access-Token"))
                        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
                        result = state.schedule_page(query)
                    elif method == "POST" and url.path == COMPLETE_PATH:
                        state.check_token(self.headers.get("X-Access-Token"))
                        result = state.complete(self.read_json())
                    else:
                        raise ImsError(404, None, "接口不存在：%s %s" % (method, url.path))
                self.reply(200, {"success": True, "message": "操作成功", "code": 200, "result": result})
            except ImsError as e:
                self.reply(e.status, {"success": False, "message": e.message, "code": e.status,
                                      "result": None, "errorCode": e.error_code})

        def read_json(self):
            length = int(self.headers.get("Content-Length") or 0)
            try:
                body = json.loads(self.rfile.read(length).decode("utf-8") or "{}")
            except (ValueError, UnicodeDecodeError):
                raise bad_request("请求体不是有效的 JSON")
            if not isinstance(body, dict):
                raise bad_request("请求体必须是 JSON 对象")
            return body

        def reply(self, status, envelope):
            envelope["timestamp"] = int(time.time() * 1000)
            data = json.dumps(envelope, ensure_ascii=False).encode("utf-8")
            self.send_response(status)
            self.send_header("Content-Type", "application/json;charset=UTF-8")
            self.send_header("Content-Length", str(len(data)))
            self.end_headers()
            self.wfile.write(data)

    return Handler


def main():
    here = os.path.dirname(os.path.abspath(__file__))
    parser = argparse.ArgumentParser(description="IMS 开放平台本机替身")
    parser.add_argument("port", nargs="?", type=int, default=18080)
    parser.add_argument("--app-id", default="welrivex-mes")
    parser.add_argument("--app-secret", default="welrivex-secret")
    parser.add_argument("--expires-in", type=int, default=7200, help="授权码有效秒数")
    parser.add_argument("--snapshot-seconds", type=int, default=600, help="快照有效秒数")
    parser.add_argument("--data", default=os.path.join(here, "ims_data.json"))
    args = parser.parse_args()
    with open(args.data, encoding="utf-8") as f:
        records = json.load(f)
    state = ImsState(records, args.app_id, args.app_secret, args.expires_in, args.snapshot_seconds)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), make_handler(state))
    print("IMS 替身已启动：http://127.0.0.1:%d（%d 条排产明细）" % (args.port, len(records)), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass


if __name__ == "__main__":
    main()
