"""Stand-in for the Tidy Tank cleaning engine (`python -m tidytank`), written from the app's callers.

The real engine is outside code that can't be had here. This package does the same jobs on a small
scale: it walks the home folder (TIDYTANK_HOME, else the user's home), reports what a short rule
table finds there with real sizes, searches names on the disk, and cleans what it is sent.
"""
import os
import shutil
import time

VERSION = "0.1-standin"
TRASH = ".tidytank-trash"

# (folder names, path part) -> what the folder is, how safe it is to clean and how it comes back.
RULES = [
    ({"cache", "caches", ".cache"}, None, dict(category="caches", safety="safe", action="delete",
        why="Files programs keep to start and load faster.", how_back="Programs fill it again as they run.")),
    ({"temp", "tmp"}, None, dict(category="temp", safety="safe", action="delete",
        why="Files programs left behind while they ran.", how_back="Programs make new ones when they need them.")),
    ({"logs", "log"}, None, dict(category="logs", safety="review", action="delete",
        why="Records programs wrote about what they did.", how_back="New logs are written as programs run.")),
    ({"downloads"}, None, dict(category="downloads", safety="info", action="info",
        why="Files you downloaded. Tidy only shows them.", how_back="")),
    ({"node_modules", "target", "__pycache__", ".gradle"}, None, dict(category="devbuilds", safety="review", action="trash",
        why="Build output and packages a project can fetch or build again.", how_back="Build the project again.")),
    ({"obj", "bin", "build"}, "code", dict(category="devbuilds", safety="review", action="trash",
        why="Build output of a project.", how_back="Build the project again.")),
]


def home():
    return os.path.abspath(os.environ.get("TIDYTANK_HOME") or os.path.expanduser("~"))


def rule_for(path):
    """The rule that a folder matches by its name (and, for some names, a part of its path)."""
    name = os.path.basename(path.rstrip("/\\")).lower()
    parts = [part.lower() for part in path.replace("\\", "/").split("/")]
    for names, within, rule in RULES:
        if name in names and (within is None or within in parts[:-1]):
            return rule
    return None


def measure(path):
    """Bytes, file count and newest modified time (unix seconds) under a path, links not followed."""
    if os.path.isfile(path) or os.path.islink(path):
        st = os.lstat(path)
        return st.st_size, 1, st.st_mtime
    size, files, newest = 0, 0, os.lstat(path).st_mtime
    for folder, _, names in os.walk(path):
        for name in names:
            try:
                st = os.lstat(os.path.join(folder, name))
            except OSError:
                continue
            size += st.st_size
            files += 1
            newest = max(newest, st.st_mtime)
    return size, files, newest


def find(root, on_progress=None):
    """The folders under root that a rule names, each measured; progress goes to on_progress."""
    found = []
    top = sorted(os.listdir(root)) if os.path.isdir(root) else []
    for folder, dirs, _ in os.walk(root):
        dirs.sort()
        for name in list(dirs):
            path = os.path.join(folder, name)
            if name == TRASH or os.path.islink(path):
                dirs.remove(name)
                continue
            rule = rule_for(path)
            if rule:
                dirs.remove(name)
                size, files, modified = measure(path)
                found.append(dict(rule, path=path, label=name, size=size, files=files, modified=modified))
        if on_progress and os.path.dirname(folder) == root:
            done = top.index(os.path.basename(folder)) + 1 if os.path.basename(folder) in top else 0
            on_progress(folder, done, len(top))
    return found


def volume(path):
    usage = shutil.disk_usage(path)
    return usage.free, usage.total


def inside(path, root):
    path, root = os.path.realpath(path), os.path.realpath(root)
    return path != root and os.path.commonpath([path, root]) == root


def entries(root):
    """Every file and folder under root with its size: folders carry the sum of what they hold."""
    folders = {}
    for folder, dirs, names in os.walk(root, topdown=False):
        if TRASH in folder.split(os.sep):
            continue
        size, files, newest = 0, 0, 0.0
        for name in names:
            path = os.path.join(folder, name)
            try:
                st = os.lstat(path)
            except OSError:
                continue
            size += st.st_size
            files += 1
            newest = max(newest, st.st_mtime)
            yield dict(path=path, name=name, type="file", size=st.st_size, files=1, mtime=st.st_mtime)
        for name in dirs:
            sub = folders.pop(os.path.join(folder, name), None)
            if sub:
                size, files, newest = size + sub[0], files + sub[1], max(newest, sub[2])
        folders[folder] = (size, files, newest or time.time())
        if folder != root:
            yield dict(path=folder, name=os.path.basename(folder), type="folder", size=size, files=files, mtime=newest)
