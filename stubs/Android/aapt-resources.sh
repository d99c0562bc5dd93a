#!/usr/bin/env bash
# Stand-in of the Android build's resource step: aapt compiles the app's resources with the library
# resources of the stand-in and writes R.java, which becomes Resource.designer.cs as in the Xamarin
# build (file-based names keep the letter case of their files; aapt itself takes lower case only).
# usage: aapt-resources.sh <Resources dir> <AndroidManifest.xml> <output .cs> <namespace>
set -euo pipefail
res=$1; manifest=$2; out=$3; ns=$4
here=$(cd "$(dirname "$0")" && pwd)
framework=/usr/share/android-framework-res/framework-res.apk
command -v aapt >/dev/null && [ -f $framework ] || { echo "aapt-resources: needs Debian's aapt and android-framework-res (apt-get install aapt android-framework-res)" >&2; exit 1; }
work=$(mktemp -d); trap 'rm -rf "$work"' EXIT
: > "$work/names"
for dir in "$res"/*/; do
	type=$(basename "$dir"); mkdir -p "$work/res/$type"
	for f in "$dir"*; do
		b=$(basename "$f"); lower=$(tr 'A-Z' 'a-z' <<< "$b")
		# references to file-based resources are lower-cased with the files
		sed -E 's#@(\+?)(layout|drawable|menu|xml|mipmap)/([A-Za-z0-9_]+)#@\1\2/\L\3#g' "$f" > "$work/res/$type/$lower" 2>/dev/null || cp "$f" "$work/res/$type/$lower"
		case "$b" in *.png|*.jpg) cp "$f" "$work/res/$type/$lower";; esac
		[ "$type" = values ] || echo "${b%%.*}" >> "$work/names"
	done
done
mkdir -p "$work/gen"
aapt package -f -m -J "$work/gen" -M "$manifest" -S "$work/res" -S "$here/Resources" -I $framework --auto-add-overlay
awk -v ns="$ns" -v names="$work/names" '
BEGIN {
	while ((getline n < names) > 0) orig[tolower(n)] = n
	cls["attr"]="Attribute"; cls["color"]="Color"; cls["drawable"]="Drawable"; cls["id"]="Id"; cls["layout"]="Layout"
	cls["menu"]="Menu"; cls["string"]="String"; cls["style"]="Style"; cls["xml"]="Xml"; cls["dimen"]="Dimension"; cls["array"]="Array"; cls["mipmap"]="Mipmap"
	print "[assembly: Android.Runtime.ResourceDesignerAttribute(\"" ns ".Resource\", IsApplication = true)]"
	print "namespace " ns "\n{\n\tpublic partial class Resource\n\t{"
}
/public static final class [a-z]+ \{/ { t = $5; skip = !(t in cls); if (!skip) print "\t\tpublic partial class " cls[t] "\n\t\t{"; next }
/public static final int [A-Za-z0-9_]+=0x/ && !skip {
	split($5, kv, "="); name = kv[1]; sub(/;$/, "", kv[2])
	if ((t == "layout" || t == "drawable" || t == "menu" || t == "xml") && (name in orig)) name = orig[name]
	print "\t\t\tpublic const int " name " = " kv[2] ";"; next
}
/^    \}/ { if (!skip) print "\t\t}"; skip = 0; next }
END { print "\t}\n}" }
' "$(find "$work/gen" -name R.java)" > "$out"
