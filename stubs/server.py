"""Stand-in for the accounting server that src/General.cs calls, for local runs and tests.

Not the real server: a small in-memory replacement, seeded from data.json beside it, that
signs in, issues tokens and serves each company's setup, customers, products, photos and
invoices under /Account/. Usage: python3 stubs/server.py [port] (default 5080).
"""
import json
import os
import secrets
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

HERE = os.path.dirname(os.path.abspath(__file__))
with open(os.path.join(HERE, "data.json")) as f:
    DB = json.load(f)
COMPANY_FIELDS = ("Id", "Name", "Address", "Phone", "Email", "TaxNumber", "FiscalYear")
TOKENS = {}  # token -> user
INVOICES = {}  # (company id, fiscal year id) -> invoices


def next_id(records):
    return max((r["Id"] for r in records), default=0) + 1


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, content_type="application/json"):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        self.api(None)

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or "null")
        if self.path == "/Account/APIAuth/Login":
            self.login(body)
        else:
            self.api(body)

    def login(self, body):
        user = DB["users"].get(body.get("UserName"))
        if not user or user["Password"] != body.get("Password"):
            return self.answer(401, {"error": "wrong user name or password"})
        token = secrets.token_hex(16)
        TOKENS[token] = user
        companies = [c for c in DB["companies"] if c["Id"] in user["Companies"]]
        self.answer(200, {"token": token, "companies": [{k: c[k] for k in COMPANY_FIELDS} for c in companies]})

    def api(self, body):
        auth = self.headers.get("Authorization", "")
        user = TOKENS.get(auth[len("Bearer "):]) if auth.startswith("Bearer ") else None
        if not user:
            return self.answer(401, {"error": "sign in first"})
        company = next((c for c in DB["companies"] if c["Id"] in user["Companies"]
                        and str(c["Id"]) == self.headers.get("X-Company-Id")), None)
        if not company:
            return self.answer(400, {"error": "X-Company-Id names none of this user's companies"})
        invoices = INVOICES.setdefault((company["Id"], self.headers.get("X-FiscalYear-Id")), [])
        prefix = "/Account/API/"
        name, _, arg = self.path[len(prefix):].partition("/") if self.path.startswith(prefix) else ("", "", "")
        get = self.command == "GET"
        if get and name in ("InvoiceSetup", "Customers", "Products"):
            return self.answer(200, {"data": company[name]})
        if not get and name in ("CustomerUpdate", "ProductUpdate"):
            kind = name[:-len("Update")] + "s"
            records = company[kind]
            if body["Id"] == 0:
                body["Id"] = next_id(r for c in DB["companies"] for r in c[kind])
                records.append(body)
            else:
                index = next((i for i, r in enumerate(records) if r["Id"] == body["Id"]), None)
                if index is None:
                    return self.answer(404, {"error": "no such record"})
                records[index] = body
            return self.answer(200, {"data": records})
        if get and name == "ProductPhoto":
            photo = os.path.join(HERE, "photos", arg + ".jpg")
            if any(str(p["Id"]) == arg for p in company["Products"]) and os.path.isfile(photo):
                with open(photo, "rb") as f:
                    return self.answer(200, f.read(), "image/jpeg")
        elif not get and name == "SaveInvoice":
            body["Id"] = next_id(i for l in INVOICES.values() for i in l)
            invoices.append(body)
            return self.answer(200, {"data": body["Id"]})
        elif get and name == "Invoices":
            return self.answer(200, {"data": invoices})
        elif get and name == "Invoice":
            invoice = next((i for i in invoices if str(i["Id"]) == arg), None)
            if invoice:
                return self.answer(200, {"data": invoice})
        self.answer(404, {"error": "not found"})


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5080
    print("Stand-in accounting server on http://127.0.0.1:%d/Account/" % port, flush=True)
    HTTPServer(("127.0.0.1", port), Handler).serve_forever()
