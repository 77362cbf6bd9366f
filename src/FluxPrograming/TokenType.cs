/*
 * Token kinds for the Flux language: keywords for MQTT topics, messages, publishing and installing
 * assets, control flow and comparison words, layout tokens for whitespace and indentation, and
 * literal kinds.
 */
namespace EvreNia.FluxPrograming
{
    public enum TokenType
    {
        ON,
        MQTT_TOPIC,
        SET,
        FROM,
        MESSAGE,
        BOTH,
        AND,
        RECEIVED,
        COMBINE,
        INTO,
        PUBLISH,
        INSTALL_ASSET,
        AS,
        IDENTIFIER,
        WHITESPACE,
        INDENT,
        DEDENT,
        LOOP,
        TIMES,
        TO,
        IF,
        ELSE,
        ELSE_IF,
        SWITCH,
        CASE,
        DEFAULT,
        COLON,
        NOT,
        EQUALS,
        GREATER_THAN,
        LOWER_THAN,
        NOT_EQUALS,
        STRING,
        NUMBER,
        OR,
        JSON,
        VARIABLE,
        KEY,
        VALUE,
        COMMA
    }
}
