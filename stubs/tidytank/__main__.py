"""Stand-in for the Tidy Tank cleaning engine's command line (see __init__.py).

  python -m tidytank engine                                        JSON requests in, JSON events out
  python -m tidytank --dry-run --json --no-color --include-private the one-shot report
  python -m tidytank apply --json --progress [--dry-run]           the clean (request on stdin)
"""
import json
import os
import shutil
import sys
import time

import tidytank as engine


def say(**fields):
    sys.stdout.write(json.dumps(fields) + "\n")
    sys.stdout.flush()


def scan(request):
    root = engine.home()
    free, total = engine.volume(root)
    say(event="volume", volume=root, access="full", free_bytes=free, total_bytes=total)
    found = engine.find(root, lambda place, done, count: say(
        event="progress", pct=round(100 * done / max(1, count)), place=place, done=done, total=count))
    for index, row in enumerate(found):
        say(event="item", item=dict(
            id=index, category=row["category"], safety=row["safety"], action=row["action"], label=row["label"],
            path=row["path"], size=row["size"], realistic_size=row["size"], file_count=row["files"],
            modified=int(row["modified"]), why=row["why"], ticked=row["safety"] == "safe"))
    say(event="done", scan_engine="python walk", lister="os.walk", engine_note="")


def disk_search(request, indexed):
    root = (request.get("scope") or {}).get("folder") or engine.home()
    query = str(request.get("q", "")).strip().lower()
    started = time.time()
    if request.get("fresh") or root not in indexed:
        say(event="disk_index", state="building", root=root, files=0, folders=0, bytes=0, place=root)
    rows = list(engine.entries(root)) if os.path.isdir(root) else []
    indexed.add(root)
    say(event="disk_index", state="ready", root=root, files=sum(r["type"] == "file" for r in rows),
        folders=sum(r["type"] == "folder" for r in rows), partial=False, elapsed_s=round(time.time() - started, 3))
    hits = sorted((r for r in rows if query and query in r["name"].lower()), key=lambda r: -r["size"])
    limit = int(request.get("limit") or 50)
    say(event="disk_results", id=request.get("id"), q=request.get("q", ""), matched=len(hits), partial=False,
        stale=False, too_short=len(query) < 2, results=[dict(
            path=r["path"], name=r["name"], type=r["type"], alloc=r["size"], logical=r["size"], files=r["files"],
            mtime=int(r["mtime"]), file_kind=r["type"] if r["type"] == "folder" else "file",
            ext=os.path.splitext(r["name"])[1].lstrip(".").lower() if r["type"] == "file" else "") for r in hits[:limit]])


def serve():
    indexed = set()
    for line in sys.stdin:
        if not line.strip():
            continue
        request = json.loads(line)
        cmd = request.get("cmd")
        try:
            if cmd == "hello":
                say(event="hello", id=request.get("id"), version=engine.VERSION, delete_enabled=False,
                    tool="tidytank", scan_engine="python walk", lister="os.walk")
            elif cmd == "scan":
                scan(request)
            elif cmd == "disk_search":
                disk_search(request, indexed)
            else:
                say(event="error", id=request.get("id"), cmd=cmd, message=f"Unknown command {cmd}.")
        except OSError as error:
            say(event="error", id=request.get("id"), cmd=cmd, message=str(error), locked=False)


def report():
    root = engine.home()
    free, _ = engine.volume(root)
    candidates = [dict(category=row["category"], index=index, label=row["label"], path=row["path"], kind=row["category"],
                       risk=row["safety"], action=row["action"], reclaim=row["size"] if row["action"] != "info" else 0,
                       allocated=row["size"], files=row["files"], selected=row["safety"] == "safe",
                       idle_days=round((time.time() - row["modified"]) / 86400, 1), why=row["why"], how_back=row["how_back"])
                  for index, row in enumerate(engine.find(root))]
    print(json.dumps(dict(version=engine.VERSION, tool="tidytank", fda="full", free_at_look=free, dry_run=True,
                          deleted=False, candidates=candidates)))


def apply(dry_run):
    request = json.loads(sys.stdin.read() or "{}")
    root = engine.home()
    trash = os.path.join(root, engine.TRASH)
    free_before, _ = engine.volume(root)
    targets = request.get("targets") or []
    gone, skipped, errors = [], [], []
    for index, target in enumerate(targets, 1):
        path, label = target.get("path") or "", target.get("label") or ""
        step = dict(event="apply_progress", index=index, total=len(targets), id=target.get("id"), label=label)
        say(v=1, phase="start", bytes=target.get("bytes", 0), ok=None, message="", **step)
        row = dict(id=target.get("id"), label=label, path=path, bytes=target.get("bytes", 0))
        reason = "Not inside the home folder." if not engine.inside(path, root) else None if os.path.lexists(path) else "Already gone."
        if reason:
            skipped.append(dict(row, reason=reason))
            say(v=1, phase="done", bytes=row["bytes"], ok=False, message=reason, **step)
            continue
        row["bytes"] = engine.measure(path)[0]
        try:
            if not dry_run:
                if (engine.rule_for(path) or {}).get("action") == "trash":
                    os.makedirs(trash, exist_ok=True)
                    shutil.move(path, os.path.join(trash, f"{int(time.time() * 1000)}-{os.path.basename(path)}"))
                elif os.path.isdir(path) and not os.path.islink(path):
                    shutil.rmtree(path)
                else:
                    os.remove(path)
            gone.append(dict(row, reason="dry run" if dry_run else ""))
            say(v=1, phase="done", bytes=row["bytes"], ok=True, message="dry run" if dry_run else "", **step)
        except OSError as error:
            errors.append(f"{label}: {error.strerror or error}")
            say(v=1, phase="done", bytes=row["bytes"], ok=False, message=str(error), **step)
    free_after, _ = engine.volume(root)
    say(v=1, event="report", dry_run=dry_run, deleted=bool(gone) and not dry_run, free_before=free_before,
        free_after=None if dry_run else free_after, freed=None if dry_run else sum(r["bytes"] for r in gone),
        would_remove=gone if dry_run else [], removed=[] if dry_run else gone, skipped=skipped, errors=errors,
        freed_note="" if dry_run else "Build folders went to " + trash + "; the rest is deleted for good.")


def main(args):
    if args[:1] == ["engine"]:
        serve()
    elif args[:1] == ["apply"]:
        apply("--dry-run" in args)
    elif "--dry-run" in args and "--json" in args:
        report()
    else:
        sys.stderr.write(__doc__)
        return 2
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
