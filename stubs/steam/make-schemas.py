#!/usr/bin/env python3
# Stands in for the stats schemas that the Steam client downloads into appcache/stats: writes
# appcache/stats/UserGameStatsSchema_<appid>.bin, in Steam's binary KeyValues format, from the
# readable data below. Run it again after changing the data, and commit the .bin files.
import hashlib
import os
import struct

# Schema data per AppID. A str is written as a string, an int as int32, a float as float32 and a
# dict as a node. Stat types: 1 int, 2 float, 4 achievements.


def icon(name):
    # Steam's icon files are named after a hash; these are made the same way from the id.
    return hashlib.sha1(name.encode()).hexdigest() + ".jpg"


def ach(name, display, desc=None, hidden=False, permission=0, dlc=None, gray=True):
    bit = {"name": name, "permission": permission, "display": {"name": display}}
    if desc is not None:
        bit["display"]["desc"] = desc
    bit["hidden"] = "1" if hidden else "0"
    bit["icon"] = icon(name)
    if gray:
        bit["icon_gray"] = icon(name + "_gray")
    if dlc is not None:
        bit["dlc"] = dlc
    return bit


def stat(kind, name, display, permission=0, incrementonly=0, default=None):
    node = {"type": kind, "name": name, "display": {"name": display},
            "permission": permission, "incrementonly": incrementonly}
    if default is not None:
        node["default"] = default
    return node


def achievements(*bits):
    return {"type": 4, "name": "ACHIEVEMENTS", "display": {"name": "Conquistas"},
            "permission": 0, "incrementonly": 0,
            "bits": {str(i): b for i, b in enumerate(bits)}}


def en(text):
    return {"english": text}


def both(english, brazilian):
    return {"english": english, "brazilian": brazilian}


SCHEMAS = {
    220200: ("Lanternas de Vidro", [
        stat(1, "lanternas_acesas", "Lanternas acesas", default=0),
        stat(2, "distancia_km", "Distância percorrida (km)", default=0.0),
        stat(1, "quedas", "Quedas", incrementonly=1, default=0),
        stat(1, "pontuacao_ranqueada", "Pontuação ranqueada", permission=2),
        achievements(
            ach("ACH_PRIMEIRA_CHAMA", both("First Flame", "Primeira Chama"),
                both("Light your first lantern.", "Acenda a sua primeira lanterna.")),
            ach("ACH_VITRAL_COMPLETO", en("Stained Glass"),
                en("Restore every window of the chapel.")),
            ach("ACH_GUARDIAO_DO_FAROL", both("Lighthouse Keeper", "Guardião do Farol"),
                both("Keep the lighthouse lit for a whole night.", "Mantenha o farol aceso a noite inteira.")),
            ach("ACH_SEM_SOMBRA", both("Shadowless", "Sem Sombra"),
                both("Finish a chapter without being seen.", "Termine um capítulo sem ser visto."),
                permission=2),
            ach("ACH_RECORDE_ONLINE", both("Online Record", "Recorde Online"),
                both("Reach the top 100 of the ranked board.", "Entre no top 100 do placar ranqueado."),
                permission=2),
            ach("ACH_SEGREDO_DO_PORAO", both("Basement Secret", "Segredo do Porão"), hidden=True),
            ach("ACH_SILENCIO", "Silêncio Absoluto", en(""), gray=False),
            ach("ACH_ABISMO_EXPLORADO", both("Abyss Explored", "Abismo Explorado"),
                both("Reach the bottom of the Abyss.", "Chegue ao fundo do Abismo."), dlc=220210),
            ach("ACH_CUPULA_ALCANCADA", both("Dome Reached", "Cúpula Alcançada"),
                both("Climb to the top of the Dome.", "Suba até o alto da Cúpula."), dlc=220220),
            ach("ACH_VIDRO_QUEBRADO", both("Broken Glass", "Vidro Quebrado"),
                both("Break one hundred lanterns.", "Quebre cem lanternas.")),
        ),
    ]),
    310400: ("Maré Baixa", [
        stat(1, "conchas_coletadas", "Conchas coletadas", default=0),
        achievements(
            ach("MB_PRIMEIRO_MERGULHO", both("First Dive", "Primeiro Mergulho"),
                both("Dive for the first time.", "Mergulhe pela primeira vez.")),
            ach("MB_CEM_CONCHAS", both("A Hundred Shells", "Cem Conchas"),
                both("Collect 100 shells.", "Colete 100 conchas.")),
            ach("MB_RECIFE_SECRETO", both("Secret Reef", "Recife Secreto"),
                both("Find the reef that only shows at low tide.", "Ache o recife que só aparece na maré baixa."),
                hidden=True),
            ach("MB_OLHO_DA_TEMPESTADE", both("Eye of the Storm", "Olho da Tempestade"),
                both("Sail through the great storm.", "Atravesse a grande tempestade.")),
        ),
    ]),
    455000: ("Circuito Noturno", [
        achievements(
            ach("CN_LARGADA", en("Green Light"), en("Start your first race.")),
            ach("CN_VOLTA_PERFEITA", en("Perfect Lap"), en("Finish a lap without touching a wall.")),
            ach("CN_ULTIMO_LUGAR", en("Last but Not Least"), en("Finish a race in last place.")),
            ach("CN_CAMPEAO", en("Champion"), en("Win the night championship.")),
            ach("CN_LUZES_DE_NEON", en("Neon Lights"), en("Unlock every neon paint job.")),
        ),
    ]),
    455010: ("Circuito Noturno Demo", [
        achievements(
            ach("CND_PRIMEIRA_CORRIDA", both("First Race", "Primeira Corrida"),
                both("Finish the demo's first race.", "Termine a primeira corrida da demo.")),
            ach("CND_FIM_DA_DEMO", both("End of the Demo", "Fim da Demo"),
                en("Finish every race of the demo.")),
        ),
    ]),
    520300: ("Vale das Cinzas Mod", [
        achievements(
            ach("VC_BRASA", both("Ember", "Brasa"), both("Light the first fire.", "Acenda a primeira fogueira.")),
            ach("VC_CINZAS", both("Ashes", "Cinzas"), both("Cross the valley.", "Atravesse o vale.")),
            ach("VC_FENIX", both("Phoenix", "Fênix"), both("Rise from the ashes.", "Renasça das cinzas.")),
        ),
    ]),
    # The user does not own this game, so the program never lists it.
    610000: ("Torre Esquecida", [
        achievements(
            ach("TE_PRIMEIRO_DEGRAU", both("First Step", "Primeiro Degrau"), en("Enter the tower.")),
            ach("TE_ESCADARIA", both("Staircase", "Escadaria"), en("Climb a hundred steps.")),
            ach("TE_TOPO_DA_TORRE", both("Top of the Tower", "Topo da Torre"), en("Reach the top.")),
        ),
    ]),
}


def encode(name, value):
    key = name.encode("utf-8") + b"\0"
    if isinstance(value, dict):
        body = b"".join(encode(k, v) for k, v in value.items())
        return b"\x00" + key + body + b"\x08"
    if isinstance(value, str):
        return b"\x01" + key + value.encode("utf-8") + b"\0"
    if isinstance(value, bool):
        raise TypeError(name)
    if isinstance(value, int):
        return b"\x02" + key + struct.pack("<i", value)
    if isinstance(value, float):
        return b"\x03" + key + struct.pack("<f", value)
    raise TypeError(name)


def main():
    folder = os.path.join(os.path.dirname(os.path.abspath(__file__)), "appcache", "stats")
    os.makedirs(folder, exist_ok=True)
    for appid, (gamename, stats) in SCHEMAS.items():
        root = {"gamename": gamename, "version": "1",
                "stats": {str(n): s for n, s in enumerate(stats, 1)}}
        path = os.path.join(folder, "UserGameStatsSchema_%d.bin" % appid)
        with open(path, "wb") as f:
            f.write(encode(str(appid), root) + b"\x08")
        print(path)


if __name__ == "__main__":
    main()
