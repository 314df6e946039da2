% Stand-in for the engine side of LPA Prolog's IntServer: SWI-Prolog reads one request a line from
% stdin and answers on stdout. "i<text>" opens the goal read from <text>, "c" runs it to its next
% solution, "x" closes it. What the goal writes comes first, then \x01, the status letter
% (T success, F failure, E error, with the error text as the output) and a newline.
:- module(intserver, []).
:- initialization(serve, main).

serve :-
    prompt(_, ''),
    set_stream(user_input, encoding(utf8)),
    set_stream(user_output, encoding(utf8)),
    loop.

loop :-
    read_string(user_input, "\n", "\r", End, Line),
    (   End == -1, Line == ""
    ->  true
    ;   string_concat(Op, Text, Line), string_length(Op, 1), !,
        catch(request(Op, Text, Status), Error, error_status(Error, Status)),
        format(user_output, "\x01\~w~n", [Status]),
        flush_output(user_output),
        loop
    ).

request("i", Text, 'T') :-
    close_goal,
    setup_call_cleanup(open_string(Text, In), read_term(In, Goal, []), close(In)),
    engine_create(x, user:Goal, Engine),
    nb_setval(goal, Engine).
request("c", _, Status) :-
    nb_getval(goal, Engine),
    (   Engine == none
    ->  Status = 'E', write(user_output, 'no open goal')
    ;   engine_next(Engine, _)
    ->  Status = 'T'
    ;   Status = 'F'
    ).
request("x", _, 'T') :-
    close_goal.

close_goal :-
    (   nb_current(goal, Engine), Engine \== none
    ->  catch(engine_destroy(Engine), _, true)
    ;   true
    ),
    nb_setval(goal, none).

error_status(Error, 'E') :-
    write_term(user_output, Error, [quoted(true)]).
