#!/bin/sh
# Sample asset for the EvreNia cloud stand-ins: a small simulated machine.
# Asset contract: -h prints help, -dc prints the default JSON config, -r <configfile> runs.
case "$1" in
    -h)
        echo "Machine: a simulated machine that reports a cycle count."
        echo "  -h                show this help"
        echo "  -dc               print the default config as JSON"
        echo "  -r <configfile>   run; \"interval\" in the config sets the seconds between cycles"
        ;;
    -dc)
        echo '{"interval": 5}'
        ;;
    -r)
        if [ -z "$2" ]; then
            echo "Machine: -r needs a config file" >&2
            exit 2
        fi
        interval=""
        if [ -r "$2" ]; then
            interval=$(sed -n 's/.*"interval"[[:space:]]*:[[:space:]]*\([0-9][0-9]*\).*/\1/p' "$2" | head -n 1)
        else
            echo "Machine: cannot read $2, using the default config" >&2
        fi
        if [ -z "$interval" ] || [ "$interval" -lt 1 ]; then
            interval=5
        fi
        echo "Machine running with $2"
        cycle=0
        while true; do
            cycle=$((cycle + 1))
            echo "Machine cycle $cycle"
            sleep "$interval"
        done
        ;;
    *)
        echo "Machine: unknown option '$1' (try -h)" >&2
        exit 2
        ;;
esac
