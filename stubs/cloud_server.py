#!/usr/bin/env python3
"""Stand-in for the cloud ordering server (WeChat self-ordering relay) that the kiosk reaches
through its CLOUD_BASE_URL setting (--cloudset, admin tab 微信点餐; CloudOrderService.cs).

The devices the cloud admin has added are given on the command line as DEVICE=SECRET. Every
device call must carry its device id and secret (header X-Device-Secret or query secret,
device from query device, header X-Device-Id or the ack body); otherwise 403. Routes:
  POST /api/device/publish?device=ID   {store, tables[], categories[], dishes[{id,name,cat,price,
                                        desc,img,hot,tastes}]} -> kept as the device's menu
  GET  /api/device/orders?device=ID&secret=S -> {"ok":true,"orders":[paid orders not yet acked]}
  POST /api/device/ack  {deviceId, orderId, status printed|failed, message, pickupNo}
                                        -> the order is marked so and no longer served
  GET  /api/device/qrcode?device=ID&secret=S -> PNG, a real QR code (segno) of the customer link
                                        http://HOST/q/ID (HOST as the kiosk reached this server)
Customer side (what the link leads to):
  GET  /q/ID                            -> the published menu (images left out)
  POST /q/ID/order  {orderType dine_in|takeaway, tableNo, deliveryAddress,
                     items[{name, qty, taste}]} -> priced from the published menu, checked (dish
                     names, qty >= 1, taste among the dish's tastes, table among the published
                     tables, address for takeaway) and kept as paid (demo payment, as the kiosk's
                     panel notes say of the cloud's default) -> {"ok":true,"order":{...}}
  GET  /q/ID/order/OID                  -> that order as kept (printStatus, pickupNo, acks, ...)
Errors answer {"ok":false,"msg":...} with 4xx. State lives in memory only.
The QR needs the Debian package python3-segno (pure Python); without it the QR route answers 501.
Usage: cloud_server.py PORT DEVICE=SECRET [DEVICE=SECRET ...]
"""
import json, sys, threading, time
from decimal import Decimal
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from io import BytesIO
from urllib.parse import parse_qs, quote, unquote, urlsplit

try:
    import segno
except ImportError:
    sys.path.append("/usr/lib/python3/dist-packages")   # Debian's python3-segno, seen from another python3
    try:
        import segno
    except ImportError:
        segno = None

devices = {}    # id -> {"secret", "menu", "orders": [order, ...]}
lock = threading.Lock()
seq = [0]


class Refused(Exception):
    def __init__(self, status, msg):
        Exception.__init__(self, msg)
        self.status = status


def split_tastes(text):
    return [t.strip() for t in (text or "").replace("，", ",").split(",") if t.strip()]


def place_order(dev_id, dev, req):
    menu = dev["menu"]
    if menu is None:
        raise Refused(409, "菜单尚未发布")
    dishes = {d.get("name"): d for d in menu.get("dishes") or []}
    lines = req.get("items")
    if not isinstance(lines, list) or not lines:
        raise Refused(400, "订单没有菜品")
    items, total = [], Decimal(0)
    for line in lines:
        dish = dishes.get(line.get("name"))
        if dish is None:
            raise Refused(400, "菜单中没有：%s" % line.get("name"))
        qty = line.get("qty")
        if not isinstance(qty, int) or isinstance(qty, bool) or qty < 1:
            raise Refused(400, "数量无效：%s" % dish["name"])
        taste = (line.get("taste") or "").strip()
        if taste and taste not in split_tastes(dish.get("tastes")):
            raise Refused(400, "%s 没有口味：%s" % (dish["name"], taste))
        price = Decimal(str(dish.get("price")))
        total += price * qty
        items.append({"id": dish.get("id"), "name": dish["name"], "price": price, "qty": qty, "taste": taste})
    order_type = req.get("orderType") or "dine_in"
    table, address = (req.get("tableNo") or "").strip(), (req.get("deliveryAddress") or "").strip()
    if order_type == "dine_in":
        if table not in (menu.get("tables") or []):
            raise Refused(400, "桌号无效：%s" % table)
        address = ""
    elif order_type == "takeaway":
        if not address:
            raise Refused(400, "外卖须填写收货地址")
        table = ""
    else:
        raise Refused(400, "订单类型无效：%s" % order_type)
    now = time.strftime("%Y-%m-%d %H:%M:%S")
    seq[0] += 1
    order = {"id": "WX%s%04d" % (time.strftime("%Y%m%d%H%M%S"), seq[0]), "deviceId": dev_id,
             "storeName": (menu.get("store") or {}).get("name", ""), "orderType": order_type,
             "tableNo": table, "deliveryAddress": address, "total": total, "status": "paid",
             "paymentMode": "demo", "printStatus": "pending", "pickupNo": "", "printMessage": "",
             "createdAt": now, "paidAt": now, "items": items, "acks": 0}
    dev["orders"].append(order)
    return order


class Handler(BaseHTTPRequestHandler):
    def answer(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        sys.stderr.write("%s %s (%d bytes)\n" % (self.command, url.path, len(raw)))
        try:
            body = json.loads(raw.decode("utf-8"), parse_float=Decimal) if raw else {}
            with lock:
                status, reply = self.route(url.path.rstrip("/"), query, body)
        except Refused as e:
            status, reply = e.status, {"ok": False, "msg": str(e)}
        except ValueError:
            status, reply = 400, {"ok": False, "msg": "请求不是有效的 JSON"}
        if isinstance(reply, bytes):
            data, ctype = reply, "image/png"
        else:
            data, ctype = json.dumps(reply, ensure_ascii=False, default=float).encode("utf-8"), "application/json; charset=utf-8"
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def device(self, query, body):
        dev_id = query.get("device") or self.headers.get("X-Device-Id") or body.get("deviceId") or ""
        secret = self.headers.get("X-Device-Secret") or query.get("secret") or ""
        dev = devices.get(dev_id)
        if dev is None or secret != dev["secret"]:
            raise Refused(403, "设备编号或密钥错误")
        return dev_id, dev

    def route(self, path, query, body):
        if self.command == "POST" and path == "/api/device/publish":
            _, dev = self.device(query, body)
            if not isinstance(body.get("dishes"), list):
                raise Refused(400, "菜单没有菜品列表")
            for d in body["dishes"]:
                if not d.get("name") or not isinstance(d.get("price"), (int, Decimal)):
                    raise Refused(400, "菜品缺少名称或价格")
            dev["menu"] = body
            return 200, {"ok": True, "dishes": len(body["dishes"])}
        if self.command == "GET" and path == "/api/device/orders":
            _, dev = self.device(query, body)
            return 200, {"ok": True, "orders": [o for o in dev["orders"] if o["printStatus"] == "pending"]}
        if self.command == "POST" and path == "/api/device/ack":
            _, dev = self.device(query, body)
            order = next((o for o in dev["orders"] if o["id"] == body.get("orderId")), None)
            if order is None:
                raise Refused(404, "订单不存在")
            if body.get("status") not in ("printed", "failed"):
                raise Refused(400, "状态无效")
            order.update(printStatus=body["status"], printMessage=body.get("message") or "",
                         pickupNo=body.get("pickupNo") or "", acks=order["acks"] + 1)
            return 200, {"ok": True}
        if self.command == "GET" and path == "/api/device/qrcode":
            dev_id, _ = self.device(query, body)
            if segno is None:
                raise Refused(501, "python3-segno is not installed")
            out = BytesIO()
            segno.make("http://%s/q/%s" % (self.headers.get("Host"), quote(dev_id, safe="")), error="m").save(out, kind="png", scale=8)
            return 200, out.getvalue()
        parts = path.split("/")
        if len(parts) >= 3 and parts[1] == "q":
            dev_id = unquote(parts[2])
            dev = devices.get(dev_id)
            if dev is None:
                raise Refused(404, "没有这个设备")
            if self.command == "GET" and len(parts) == 3:
                if dev["menu"] is None:
                    raise Refused(409, "菜单尚未发布")
                menu = dict(dev["menu"])
                menu["dishes"] = [{k: v for k, v in d.items() if k != "img"} for d in menu["dishes"]]
                return 200, {"ok": True, "menu": menu}
            if self.command == "POST" and parts[3:] == ["order"]:
                return 200, {"ok": True, "order": place_order(dev_id, dev, body)}
            if self.command == "GET" and len(parts) == 5 and parts[3] == "order":
                order = next((o for o in dev["orders"] if o["id"] == parts[4]), None)
                if order is None:
                    raise Refused(404, "订单不存在")
                return 200, {"ok": True, "order": order}
        raise Refused(404, "not found")

    do_POST = do_GET = answer

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    for arg in sys.argv[2:]:
        dev_id, _, secret = arg.partition("=")
        devices[dev_id] = {"secret": secret, "menu": None, "orders": []}
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
