#!/usr/bin/env bash
# Stand-in for Valve's SteamCMD: serves apps and Workshop items from a local folder that stands for Steam
# ($STEAM_CONTENT, else content/ beside this script; its layout is in the README). Logins it has seen are kept in config/ beside it.
here=$(cd "$(dirname "$0")" && pwd)
content=${STEAM_CONTENT:-$here/content}
install=$here
user=
mkdir -p "$here/config"

login() {
    user=$1
    echo "Logging in user '$1' to Steam Public..."
    if [ "$1" != anonymous ]; then
        read -r password code < <(awk -v u="$1" '$1 == u { print $2, $3 }' "$content/accounts" 2>/dev/null)
        if [ -z "$password" ] || [ "$password" != "$2" ]; then
            echo "FAILED (Invalid Password)"
            exit 5
        fi
        if [ -n "$code" ] && [ ! -e "$here/config/$1" ]; then
            echo "This computer has not been authenticated for your account using Steam Guard."
            printf 'Steam Guard code:'
            read -r given
            if [ "$given" != "$code" ]; then
                echo "FAILED (Invalid Login Auth Code)"
                exit 5
            fi
            touch "$here/config/$1"
        fi
    fi
    echo "OK"
}

app_update() {
    local app=$1 branch=public betapassword=
    shift
    while [ $# -gt 0 ]; do
        case $1 in
            -beta) branch=$2; shift ;;
            -betapassword) betapassword=$2; shift ;;
        esac
        shift
    done
    local source=$content/apps/$app/$branch
    local failures=$(cat "$content/apps/$app/failures" 2>/dev/null || echo 0)
    local failed=$(cat "$here/config/failed_$app" 2>/dev/null || echo 0)
    if [ ! -d "$source" ]; then
        echo "ERROR! Failed to install app '$app' (Invalid app configuration)"
    elif [ "$user" = anonymous ] && [ -e "$content/apps/$app/account" ]; then
        echo "ERROR! Failed to install app '$app' (No subscription)"
    elif [ -e "$source/password" ] && [ "$betapassword" != "$(cat "$source/password")" ]; then
        echo "ERROR! Failed to install app '$app' (Invalid beta password)"
    elif [ "$failed" -lt "$failures" ]; then
        echo $((failed + 1)) > "$here/config/failed_$app"
        echo "Error! App '$app' state is 0x202 after update job."
    else
        local total=$(($(find "$source/files" -type f -printf '%s+')0)) done=0 file
        while IFS= read -r file; do
            mkdir -p "$(dirname "$install/$file")"
            cp "$source/files/$file" "$install/$file"
            done=$((done + $(stat -c %s "$install/$file")))
            printf ' Update state (0x61) downloading, progress: %d.%02d (%d / %d)\n' $((done * 100 / total)) $((done * 10000 / total % 100)) $done $total
        done < <(cd "$source/files" && find . -type f)
        mkdir -p "$install/steamapps"
        printf '"AppState"\n{\n\t"appid"\t\t"%s"\n\t"buildid"\t\t"%s"\n\t"LastUpdated"\t\t"%s"\n\t"UserConfig"\n\t{\n\t\t"betakey"\t\t"%s"\n\t}\n}\n' \
            "$app" "$(cat "$source/buildid")" "$(date +%s)" "$([ "$branch" = public ] || echo "$branch")" > "$install/steamapps/appmanifest_$app.acf"
        echo "Success! App '$app' fully installed."
    fi
}

workshop_download_item() {
    local source=$content/workshop/$1/$2 target=$install/steamapps/workshop/content/$1/$2
    if [ -d "$source" ]; then
        mkdir -p "$target" && cp -r "$source/." "$target"
        echo "Success. Downloaded item $2 to \"$target\" ($(du -sb "$target" | cut -f1) bytes)"
    else
        echo "ERROR! Download item $2 failed (File Not Found)."
    fi
}

app_info_print() {
    printf '"%s"\n{\n\t"depots"\n\t{\n\t\t"branches"\n\t\t{\n' "$1"
    for branch in "$content/apps/$1"/*/; do
        printf '\t\t\t"%s"\n\t\t\t{\n\t\t\t\t"buildid"\t\t"%s"\n\t\t\t\t"timeupdated"\t\t"%s"\n\t\t\t}\n' \
            "$(basename "$branch")" "$(cat "$branch/buildid")" "$(stat -c %Y "$branch/buildid")"
    done
    printf '\t\t}\n\t}\n}\n'
}

run() {
    case $1 in
        login) login "$2" "$3" ;;
        force_install_dir) shift; install=$*; echo "Install folder: $install" ;;
        set_download_throttle) echo "Download throttle: $2 kbps" ;;
        app_update) shift; app_update "$@" ;;
        workshop_download_item) workshop_download_item "$2" "$3" ;;
        app_info_update) ;;
        app_info_print) app_info_print "$2" ;;
        runscript) while read -r -a words <&3; do [ ${#words[@]} -gt 0 ] && run "${words[@]}"; done 3< "$2" ;;
        quit) exit 0 ;;
        *) echo "Unknown command \"$1\"" ;;
    esac
}

command=()
for argument in "$@" +quit; do
    if [[ $argument == +* ]]; then
        [ ${#command[@]} -gt 0 ] && run "${command[@]}"
        command=("${argument#+}")
    else
        command+=("$argument")
    fi
done
