#!/bin/sh
# Stand-in for the collector's getPolicies.bat, "getPolicies.bat DIR": writes the two default GPO
# reports, "Default Domain Policy.html" and "Default Domain Controllers Policy.html", into the
# current directory from $WINDOWS_HOST_DIR/gpo/ (DIR is accepted and not used).
if [ "$#" -ne 1 ]; then
    echo "getPolicies: usage: getPolicies.bat DIR" >&2
    exit 1
fi
folder="${WINDOWS_HOST_DIR:?is not set}/gpo"
status=0
for gpo in "Default Domain Policy" "Default Domain Controllers Policy"; do
    if [ -f "$folder/$gpo.html" ]; then
        cp -- "$folder/$gpo.html" "./$gpo.html" || status=1
    else
        echo "getPolicies: the GPO \"$gpo\" was not found" >&2
        status=1
    fi
done
exit $status
