#!/usr/bin/env python3
"""Payment stand-in for the kiosk (001_BtPrintDemo): one HTTP server on 127.0.0.1 that stands in for
the payment hosts the kiosk calls -- WeChat Pay v3 (api.mch.weixin.qq.com), Alipay
(openapi.alipay.com/gateway.do), UnionPay (gateway.95516.com/gateway/api/backTransReq.do), Stripe
(api.stripe.com), Paddle (api.paddle.com / sandbox-api.paddle.com) and the aggregate / 通商云 JSON
endpoints. It answers their create, query, scan (pay code), refund and health calls and keeps the
orders it was asked to create. Orders stay unpaid until a test marks them paid:

    POST /_control/pay {"orderNo": "...", "channel": "wx|ali|up|stripe|paddle|aggregate|tongshang",
                        "amount": "..."}
        marks the matching orders paid (orderNo compared on letters and digits only, so the UnionPay
        orderId of a kiosk order number matches too; channel optional). With channel and amount, an
        order it does not hold is added as paid (paid elsewhere, e.g. at the cashier). A UnionPay
        order with a backUrl gets its signed payment notification posted there (127.0.0.1 only).
    GET  /_control/orders        every order kept, with its queries, refunds and notification
    GET  /_control/up_public.pem the public key of the RSA key UnionPay answers are signed with
                                 (install as data/keys/up_public.pem)

Kiosk settings (PORT = this server's port):
    Store  PAY_WX_BASE=http://127.0.0.1:PORT/wx  PAY_ALI_GATEWAY=http://127.0.0.1:PORT/alipay/gateway.do
           PAY_UP_GATEWAY=http://127.0.0.1:PORT/up/gateway/api/backTransReq.do
    data/payments/config.txt  stripe.apiBase|http://127.0.0.1:PORT/stripe
           paddle.apiBase|http://127.0.0.1:PORT/paddle
           aggregate.endpoint|http://127.0.0.1:PORT/aggregate/create (queryEndpoint .../query,
           scanEndpoint .../scan, refundEndpoint .../refund, healthEndpoint .../health);
           tongshang.* the same under /tongshang

Usage: python3 stubs/pay_server.py PORT      (UnionPay signing needs python3-cryptography)
"""
import base64
import hashlib
import json
import sys
import threading
import urllib.parse
import urllib.request
import uuid
from decimal import Decimal, InvalidOperation
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

try:
    from cryptography.hazmat.primitives import hashes, serialization
    from cryptography.hazmat.primitives.asymmetric import padding, rsa
    UP_KEY = rsa.generate_private_key(public_exponent=65537, key_size=2048)
    UP_PUBLIC_PEM = UP_KEY.public_key().public_bytes(
        serialization.Encoding.PEM, serialization.PublicFormat.SubjectPublicKeyInfo).decode()
except ImportError:
    UP_KEY = None
    UP_PUBLIC_PEM = ""

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 18095
ORDERS = []
LOCK = threading.Lock()


def norm(s):
    return "".join(c for c in str(s or "") if c.isalnum())


def dec(s):
    try:
        return Decimal(str(s))
    except (InvalidOperation, ValueError):
        return None


def token():
    return uuid.uuid4().hex


def new_order(channel, no, amount, **extra):
    o = {"channel": channel, "orderNo": no, "id": extra.pop("id", ""), "amount": amount, "paid": False,
         "queries": 0, "refunded": "0", "refunds": [], "notify": None}
    o.update(extra)
    ORDERS.append(o)
    return o


def find(channel, no=None, pid=None):
    for o in ORDERS:
        if o["channel"] != channel:
            continue
        if no and o["orderNo"] == no:
            return o
        if pid and o["id"] == pid:
            return o
    return None


def refund(o, amount):
    """Checks and books a refund; returns an error text or None."""
    if not o["paid"]:
        return "order not paid"
    left = None if o["amount"] in (None, "") else dec(o["amount"]) - dec(o["refunded"])
    if amount is None:
        amount = left
    if amount is None or amount <= 0 or (left is not None and amount > left):
        return "refund amount exceeds refundable amount"
    o["refunded"] = str(dec(o["refunded"]) + amount)
    o["refunds"].append(str(amount))
    return None


def fully_refunded(o):
    return o["paid"] and o["amount"] not in (None, "") and dec(o["refunded"]) >= dec(o["amount"])


# ---------------------------------------------------------------- UnionPay signing (as PayApi.UpVerify)

def up_sign_string(p):
    return "&".join(k + "=" + v for k, v in sorted(p.items()) if k not in ("signature", "sign") and v)


def up_sign(p):
    digest = hashlib.sha256(up_sign_string(p).encode()).hexdigest()
    sig = UP_KEY.sign(digest.encode(), padding.PKCS1v15(), hashes.SHA256())
    p["signature"] = base64.b64encode(sig).decode()
    return "&".join(urllib.parse.quote(k, safe="") + "=" + urllib.parse.quote(v, safe="") for k, v in sorted(p.items()))


def up_notify(o):
    url = o.get("backUrl") or ""
    if urllib.parse.urlparse(url).hostname not in ("127.0.0.1", "localhost"):
        return
    p = {"version": "5.1.0", "encoding": "UTF-8", "signMethod": "01", "txnType": "01", "txnSubType": "07",
         "bizType": "000000", "accessType": "0", "merId": o.get("merId", ""), "orderId": o["orderNo"],
         "txnTime": o.get("txnTime", ""), "txnAmt": o["amount"], "currencyCode": "156",
         "queryId": o["id"], "respCode": "00", "respMsg": "success"}
    body = up_sign(p)
    try:
        req = urllib.request.Request(url, data=body.encode(), method="POST",
                                     headers={"Content-Type": "application/x-www-form-urlencoded;charset=UTF-8"})
        with urllib.request.urlopen(req, timeout=10) as r:
            answer = r.read().decode("utf-8", "replace")
    except Exception as e:  # the kiosk's answer, or why there was none
        answer = "error: " + str(e)
    o["notify"] = {"url": url, "body": body, "answer": answer}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("pay_server: " + (fmt % args) + "\n")

    def send(self, status, body, ctype="application/json; charset=utf-8"):
        data = (json.dumps(body, ensure_ascii=False) if not isinstance(body, str) else body).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        n = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(n).decode("utf-8") if n else ""

    def json_body(self, raw):
        try:
            v = json.loads(raw or "{}")
            return v if isinstance(v, dict) else {}
        except ValueError:
            return {}

    def do_GET(self):
        self.route("GET")

    def do_POST(self):
        self.route("POST")

    def route(self, method):
        url = urllib.parse.urlparse(self.path)
        path = url.path
        raw = self.body() if method == "POST" else ""
        with LOCK:
            if path.startswith("/_control/"):
                return self.control(method, path, raw)
            parts = path.strip("/").split("/", 1)
            host, rest = parts[0], "/" + (parts[1] if len(parts) > 1 else "")
            if host == "wx":
                return self.wx(method, rest, raw)
            if host == "alipay" and rest == "/gateway.do" and method == "POST":
                return self.alipay(dict(urllib.parse.parse_qsl(raw, keep_blank_values=True)))
            if host == "up" and rest.endswith("backTransReq.do") and method == "POST":
                return self.up(dict(urllib.parse.parse_qsl(raw, keep_blank_values=True)))
            if host == "stripe":
                return self.stripe(method, rest, raw)
            if host == "paddle":
                return self.paddle(method, rest, raw)
            if host in ("aggregate", "tongshang"):
                return self.aggregate(host, method, rest, raw)
            return self.send(404, {"ok": False, "msg": "not found"})

    # ------------------------------------------------------------ control
    def control(self, method, path, raw):
        if path == "/_control/orders":
            return self.send(200, {"orders": ORDERS})
        if path == "/_control/up_public.pem":
            return self.send(200 if UP_PUBLIC_PEM else 500, UP_PUBLIC_PEM or "python3-cryptography missing", "text/plain")
        if path == "/_control/pay" and method == "POST":
            req = self.json_body(raw)
            no, channel = norm(req.get("orderNo")), req.get("channel") or ""
            hit = [o for o in ORDERS if no and (norm(o["orderNo"]) == no or o["id"] == req.get("orderNo"))
                   and (not channel or o["channel"] == channel)]
            if not hit and channel and req.get("amount") not in (None, ""):
                hit = [new_order(channel, req.get("orderNo"), str(req.get("amount")), id=channel.upper() + token()[:16])]
            if not hit:
                return self.send(404, {"ok": False, "msg": "no such order"})
            for o in hit:
                o["paid"] = True
                if o["channel"] == "stripe" and not o.get("paymentIntent"):
                    o["paymentIntent"] = "pi_" + token()[:24]
                if o["channel"] == "up" and UP_KEY:
                    up_notify(o)
            return self.send(200, {"ok": True, "orders": hit})
        return self.send(404, {"ok": False, "msg": "not found"})

    # ------------------------------------------------------------ WeChat Pay v3
    def wx(self, method, path, raw):
        if not (self.headers.get("Authorization") or "").startswith("WECHATPAY2-SHA256-RSA2048 "):
            return self.send(401, {"code": "SIGN_ERROR", "message": "签名错误"})
        if method == "POST" and path in ("/v3/pay/transactions/native", "/v3/pay/transactions/codepay"):
            req = self.json_body(raw)
            no, total = req.get("out_trade_no"), (req.get("amount") or {}).get("total")
            if not no or not isinstance(total, int) or total <= 0:
                return self.send(400, {"code": "PARAM_ERROR", "message": "参数错误"})
            o = find("wx", no) or new_order("wx", no, str(total), id="42" + token()[:26], notifyUrl=req.get("notify_url", ""))
            if path.endswith("/native"):
                return self.send(200, {"code_url": "weixin://wxpay/bizpayurl?pr=" + o["id"][-10:]})
            o["authCode"] = (req.get("payer") or {}).get("auth_code", "")
            return self.send(200, {"out_trade_no": no, "transaction_id": o["id"],
                                   "trade_state": "SUCCESS" if o["paid"] else "USERPAYING"})
        if method == "GET" and path.startswith("/v3/pay/transactions/out-trade-no/"):
            o = find("wx", urllib.parse.unquote(path.rsplit("/", 1)[1]))
            if not o:
                return self.send(404, {"code": "ORDER_NOT_EXIST", "message": "订单不存在"})
            o["queries"] += 1
            state = "REFUND" if fully_refunded(o) else "SUCCESS" if o["paid"] else "USERPAYING" if o.get("authCode") else "NOTPAY"
            return self.send(200, {"out_trade_no": o["orderNo"], "transaction_id": o["id"], "trade_state": state,
                                   "amount": {"total": int(o["amount"]), "currency": "CNY"}})
        if method == "POST" and path == "/v3/refund/domestic/refunds":
            req = self.json_body(raw)
            o = find("wx", req.get("out_trade_no"))
            if not o:
                return self.send(404, {"code": "RESOURCE_NOT_EXISTS", "message": "订单不存在"})
            amt = req.get("amount") or {}
            if amt.get("total") != int(o["amount"]):
                return self.send(400, {"code": "PARAM_ERROR", "message": "订单金额与原订单不符"})
            err = refund(o, dec(amt.get("refund")))
            if err:
                return self.send(400, {"code": "INVALID_REQUEST", "message": err})
            return self.send(200, {"refund_id": "50" + token()[:26], "out_refund_no": req.get("out_refund_no", ""),
                                   "out_trade_no": o["orderNo"], "status": "SUCCESS",
                                   "amount": {"refund": amt.get("refund"), "total": amt.get("total"), "currency": "CNY"}})
        return self.send(404, {"code": "NOT_FOUND", "message": "not found"})

    # ------------------------------------------------------------ Alipay
    def alipay(self, p):
        method = p.get("method", "")
        key = method.replace(".", "_") + "_response"
        biz = self.json_body(p.get("biz_content"))
        no = biz.get("out_trade_no")

        def answer(r):
            return self.send(200, {key: r, "sign": ""})

        def fail(sub_code, sub_msg):
            return answer({"code": "40004", "msg": "Business Failed", "sub_code": sub_code, "sub_msg": sub_msg})

        if not p.get("sign") or not p.get("app_id"):
            return answer({"code": "40001", "msg": "Missing Required Arguments", "sub_code": "isv.missing-signature"})
        if method in ("alipay.trade.precreate", "alipay.trade.pay"):
            if not no or dec(biz.get("total_amount")) is None or dec(biz.get("total_amount")) <= 0:
                return fail("ACQ.INVALID_PARAMETER", "参数无效")
            o = find("ali", no) or new_order("ali", no, str(dec(biz.get("total_amount"))), id="2026" + token()[:24],
                                             notifyUrl=p.get("notify_url", ""))
            if method == "alipay.trade.precreate":
                return answer({"code": "10000", "msg": "Success", "out_trade_no": no, "qr_code": "https://qr.alipay.com/" + o["id"][-12:]})
            o["authCode"] = biz.get("auth_code", "")
            return answer({"code": "10000", "msg": "Success", "out_trade_no": no, "trade_no": o["id"],
                           "trade_status": "TRADE_SUCCESS" if o["paid"] else "WAIT_BUYER_PAY"})
        o = find("ali", no)
        if method == "alipay.trade.query":
            if not o:
                return fail("ACQ.TRADE_NOT_EXIST", "交易不存在")
            o["queries"] += 1
            status = "TRADE_CLOSED" if fully_refunded(o) else "TRADE_SUCCESS" if o["paid"] else "WAIT_BUYER_PAY"
            return answer({"code": "10000", "msg": "Success", "out_trade_no": no, "trade_no": o["id"],
                           "trade_status": status, "total_amount": o["amount"]})
        if method == "alipay.trade.refund":
            if not o:
                return fail("ACQ.TRADE_NOT_EXIST", "交易不存在")
            err = refund(o, dec(biz.get("refund_amount")))
            if err:
                return fail("ACQ.TRADE_STATUS_ERROR" if not o["paid"] else "ACQ.REFUND_AMT_NOT_EQUAL_TOTAL", err)
            return answer({"code": "10000", "msg": "Success", "out_trade_no": no, "trade_no": o["id"],
                           "fund_change": "Y", "refund_fee": o["refunded"]})
        return answer({"code": "40004", "msg": "Business Failed", "sub_code": "isv.invalid-method", "sub_msg": "不存在的方法名"})

    # ------------------------------------------------------------ UnionPay
    def up(self, p):
        if not UP_KEY:
            return self.send(500, "python3-cryptography missing", "text/plain")
        txn, no = p.get("txnType", ""), p.get("orderId", "")
        r = {k: p.get(k, "") for k in ("version", "encoding", "signMethod", "txnType", "txnSubType", "bizType",
                                        "accessType", "merId", "orderId", "txnTime", "certId")}
        if not p.get("signature") or not no:
            r.update(respCode="11", respMsg="验证签名失败")
        elif txn == "01":
            if find("up", no):
                r.update(respCode="12", respMsg="重复交易")
            elif not p.get("txnAmt", "").isdigit() or int(p["txnAmt"]) <= 0:
                r.update(respCode="30", respMsg="交易金额格式错误")
            else:
                o = new_order("up", no, p["txnAmt"], id="UP" + token()[:19], merId=p.get("merId", ""),
                              txnTime=p.get("txnTime", ""), backUrl=p.get("backUrl", ""))
                r.update(respCode="00", respMsg="成功", qrCode="https://qr.95516.com/00010000/" + o["id"][-12:])
        elif txn == "00":
            o = find("up", no)
            if not o:
                r.update(respCode="34", respMsg="查无此交易")
            else:
                o["queries"] += 1
                r.update(respCode="00", respMsg="成功", queryId=o["id"], txnAmt=o["amount"])
                if o["paid"]:
                    r.update(origRespCode="00", origRespMsg="成功")
        elif txn == "04":
            o = find("up", no)
            err = "查无此交易" if not o else refund(o, dec(p.get("txnAmt")))
            if err:
                r.update(respCode="34" if not o else "12", respMsg=err)
            else:
                r.update(respCode="00", respMsg="成功", queryId="UPR" + token()[:18], txnAmt=p.get("txnAmt", ""))
        else:
            r.update(respCode="12", respMsg="交易类型错误")
        return self.send(200, up_sign({k: v for k, v in r.items() if v}), "application/x-www-form-urlencoded; charset=UTF-8")

    # ------------------------------------------------------------ Stripe
    def stripe(self, method, path, raw):
        if not (self.headers.get("Authorization") or "").startswith("Bearer sk_"):
            return self.send(401, {"error": {"type": "invalid_request_error", "message": "Invalid API Key provided"}})
        f = dict(urllib.parse.parse_qsl(raw, keep_blank_values=True))

        def session(o):
            return {"id": o["id"], "object": "checkout.session", "url": o["url"], "amount_total": int(o["amount"]),
                    "currency": o["currency"], "metadata": o["metadata"],
                    "payment_status": "paid" if o["paid"] else "unpaid", "status": "complete" if o["paid"] else "open",
                    "payment_intent": o.get("paymentIntent")}

        if method == "GET" and path == "/v1/balance":
            return self.send(200, {"object": "balance", "available": [{"amount": 0, "currency": "usd"}], "livemode": False})
        if method == "POST" and path == "/v1/checkout/sessions":
            unit, qty = f.get("line_items[0][price_data][unit_amount]", ""), f.get("line_items[0][quantity]", "1")
            if not unit.isdigit() or not qty.isdigit():
                return self.send(400, {"error": {"type": "invalid_request_error", "message": "Invalid integer: " + unit}})
            sid = "cs_test_" + token()
            meta = {k[9:-1]: v for k, v in f.items() if k.startswith("metadata[")}
            o = new_order("stripe", meta.get("order_no", ""), str(int(unit) * int(qty)), id=sid, metadata=meta,
                          currency=f.get("line_items[0][price_data][currency]", "usd"),
                          url="http://127.0.0.1:%d/stripe/pay/%s" % (PORT, sid))
            return self.send(200, session(o))
        if method == "GET" and path.startswith("/v1/checkout/sessions/"):
            o = find("stripe", pid=urllib.parse.unquote(path.rsplit("/", 1)[1]))
            if not o:
                return self.send(404, {"error": {"type": "invalid_request_error", "message": "No such checkout.session"}})
            o["queries"] += 1
            return self.send(200, session(o))
        if method == "POST" and path == "/v1/refunds":
            o = next((x for x in ORDERS if x["channel"] == "stripe" and x.get("paymentIntent") == f.get("payment_intent")), None)
            if not o:
                return self.send(404, {"error": {"type": "invalid_request_error", "message": "No such payment_intent"}})
            err = refund(o, dec(f["amount"]) if f.get("amount") else None)
            if err:
                return self.send(400, {"error": {"type": "invalid_request_error", "message": err}})
            return self.send(200, {"id": "re_" + token()[:24], "object": "refund", "status": "succeeded",
                                   "amount": int(o["refunds"][-1]), "payment_intent": o["paymentIntent"]})
        return self.send(404, {"error": {"type": "invalid_request_error", "message": "Unrecognized request URL"}})

    # ------------------------------------------------------------ Paddle
    def paddle(self, method, path, raw):
        if not (self.headers.get("Authorization") or "").startswith("Bearer "):
            return self.send(401, {"error": {"type": "request_error", "code": "authentication_missing"}})

        def txn(o):
            return {"data": {"id": o["id"], "status": "completed" if o["paid"] else "ready", "custom_data": o["customData"],
                             "items": o["items"], "checkout": {"url": "http://127.0.0.1:%d/paddle/checkout?_ptxn=%s" % (PORT, o["id"])}}}

        if method == "GET" and path == "/prices":
            return self.send(200, {"data": [], "meta": {"pagination": {"per_page": 1, "has_more": False}}})
        if method == "POST" and path == "/transactions":
            req = self.json_body(raw)
            items = req.get("items") or []
            if not items or not all(isinstance(i, dict) and i.get("price_id") for i in items):
                return self.send(400, {"error": {"type": "request_error", "code": "bad_request", "detail": "items[].price_id required"}})
            custom = req.get("custom_data") or {}
            o = new_order("paddle", custom.get("order_no", ""), None, id="txn_" + token()[:26], customData=custom, items=items)
            return self.send(201, txn(o))
        if path.startswith("/transactions/"):
            seg = path.split("/")
            o = find("paddle", pid=seg[2])
            if not o:
                return self.send(404, {"error": {"type": "request_error", "code": "not_found"}})
            if method == "GET" and len(seg) == 3:
                o["queries"] += 1
                return self.send(200, txn(o))
            if method == "POST" and len(seg) == 4 and seg[3] == "refund":
                if o["refunds"]:
                    return self.send(400, {"error": {"type": "request_error", "code": "transaction_already_refunded"}})
                if not o["paid"]:
                    return self.send(400, {"error": {"type": "request_error", "code": "transaction_not_completed"}})
                o["refunds"].append("all")
                return self.send(201, {"data": {"id": "adj_" + token()[:26], "action": "refund", "transaction_id": o["id"],
                                                "status": "pending_approval"}})
        return self.send(404, {"error": {"type": "request_error", "code": "not_found"}})

    # ------------------------------------------------------------ aggregate / 通商云
    def aggregate(self, name, method, path, raw):
        if path == "/health":
            return self.send(200, {"ok": True, "code": "SUCCESS", "msg": name + " ok"})
        if method != "POST" or path not in ("/create", "/query", "/scan", "/refund"):
            return self.send(404, {"code": "FAIL", "msg": "not found"})
        req = self.json_body(raw)
        no = req.get("order_no") or req.get("out_trade_no") or ""
        o = find(name, no) or (find(name, pid=req.get("provider_order_id")) if req.get("provider_order_id") else None)

        def data(o, **extra):
            status = "REFUNDED" if fully_refunded(o) else "SUCCESS" if o["paid"] else "USERPAYING" if o.get("authCode") else "WAITING"
            d = {"order_id": o["id"], "order_no": o["orderNo"], "amount": o["amount"], "status": status}
            d.update(extra)
            return {"code": "SUCCESS", "msg": "ok", "data": d}

        if path in ("/create", "/scan") and not o:
            if not no or dec(req.get("amount")) is None or dec(req.get("amount")) <= 0:
                return self.send(400, {"code": "FAIL", "msg": "order_no and amount required"})
            o = new_order(name, no, req.get("amount"), id=name[:3].upper() + token()[:20], notifyUrl=req.get("notify_url", ""))
        if not o:
            return self.send(404, {"code": "FAIL", "msg": "order not found"})
        if path == "/create":
            url = "http://127.0.0.1:%d/%s/pay/%s" % (PORT, name, o["id"])
            return self.send(200, data(o, qr_code=url, pay_url=url))
        if path == "/scan":
            o["authCode"] = req.get("auth_code") or req.get("payment_code") or ""
            return self.send(200, data(o))
        if path == "/query":
            o["queries"] += 1
            return self.send(200, data(o))
        err = refund(o, dec(req.get("refund_amount")))
        if err:
            return self.send(400, {"code": "FAIL", "msg": err})
        return self.send(200, {"code": "SUCCESS", "msg": "ok", "data": {"refund_id": "RF" + token()[:20],
                                                                        "refund_no": req.get("refund_no", ""), "status": "SUCCESS"}})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
