#!/usr/bin/env python3
"""Stand-in for the QuavoTia update site's content: builds this very source as two other
published releases (2.0.0, older than the embedded 2.1.0, and 2.2.0, newer) and writes what
https://quavotia.com/obs-plugin/ serves into www/obs-plugin: table.json, and for each release
downloads/<version>/ with SeldaVio.exe, CHANGELOG.md and release.json, whose sizes and SHA-256
are computed from those files."""
import datetime, hashlib, json, os, shutil, subprocess

here = os.path.dirname(os.path.abspath(__file__))
project = os.path.join(here, "..", "..", "src", "SeldaVio.csproj")
site = "https://quavotia.com/obs-plugin/downloads/"
notes = {
    "2.0.0": "# QuavoTia OBS plugin 2.0.0\n\n- First release with the maintenance application.\n",
    "2.2.0": "# QuavoTia OBS plugin 2.2.0\n\n- Newer release published for updates.\n\n"
             "## Included from 2.1.0\n\n- Notes of an earlier release, which ReleaseNotes cuts.\n",
}


def write(path, text):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w", encoding="utf-8", newline="\n") as file:
        file.write(text)


def asset(folder, version, name):
    with open(os.path.join(folder, name), "rb") as file:
        data = file.read()
    return {"file": name, "size_bytes": len(data), "url": site + version + "/" + name,
            "sha256": hashlib.sha256(data).hexdigest()}


releases = []
for version, changelog in notes.items():
    build = os.path.join(here, "build", version)
    downloads = os.path.join(here, "www", "obs-plugin", "downloads", version)
    # The embedded release's metadata with this release's version and build.
    with open(os.path.join(here, "..", "..", "src", "payload", "release.json"), encoding="utf-8") as file:
        release = dict(json.load(file), version=version, build_id=version + "-source")
    write(os.path.join(build, "release.json"), json.dumps(release, indent=2))
    write(os.path.join(build, "CHANGELOG.md"), changelog)
    write(os.path.join(downloads, "CHANGELOG.md"), changelog)
    subprocess.run(["dotnet", "build", project, "-nologo", "-v", "q",
                    "-p:ReleaseJson=" + os.path.join(build, "release.json"),
                    "-p:ReleaseChangelog=" + os.path.join(build, "CHANGELOG.md"),
                    "-p:IntermediateOutputPath=obj/release-" + version + "/", "-o", os.path.join(build, "bin")],
                   check=True)
    shutil.copyfile(os.path.join(build, "bin", "SeldaVio.exe"), os.path.join(downloads, "SeldaVio.exe"))
    release.update(installer=asset(downloads, version, "SeldaVio.exe"), changelog=asset(downloads, version, "CHANGELOG.md"),
                   release_manifest_url=site + version + "/release.json",
                   published_at=datetime.datetime.now(datetime.timezone.utc).isoformat())
    write(os.path.join(downloads, "release.json"), json.dumps(release, indent=2))
    releases.append(release)
write(os.path.join(here, "www", "obs-plugin", "table.json"), json.dumps(
    {"schema_version": 1, "generated_at": datetime.datetime.now(datetime.timezone.utc).isoformat(),
     "product": "quavotia-obs", "latest_version": "2.2.0", "releases": releases}, indent=2))
