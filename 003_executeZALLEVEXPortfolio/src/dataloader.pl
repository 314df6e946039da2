% dataloader: the portfolio rules that executeZALLEVEXPortfolio loads with ensure_loaded(dataloader).
%
% add_percent_table([funding_percent(Code, PercentA, PercentB, PercentC), ...]) sets the funding table:
% an item of budget code Code is paid PercentA % from budget A, PercentB % from B and PercentC % from C.
% add_data([data(Id, V2, V3, Code, _, _), ...]) adds items; an item sent again replaces its old term.
% The ranking value comes second: in mode benefit V2 is the benefit and V3 the cost, in modes cost
% and costbenefit V2 is the cost and V3 the benefit.
% forward_chaining_portfolio(Mode, Order, BudgetA, BudgetB, BudgetC) ranks the items by cost, by
% benefit or by benefit per cost (Mode cost, benefit, costbenefit), ascending for up and descending
% for down (ties keep the order of arrival; a zero cost ranks above every ratio), then walks the
% ranking and takes each item whose shares fit in what is left of the budgets.
% get_data_items(N) writes the ranked items, N at a time, one batch per solution, as records
% "Id,Cost,Benefit,Code,InPortfolioSort,PortfolioSort;" with InPortfolioSort 1 for a taken item
% (else 0) and PortfolioSort the place in the ranking.
% data_report(Total, Left, LeftA, LeftB, LeftC, Count, Efficacy) gives the cost taken, the budget
% left in all and per budget, the count of items taken and their benefit per unit of cost.

:- dynamic funding_percent/4, data/6, item/6, report/7.

add_percent_table(Rows) :-
    retractall(funding_percent(_, _, _, _)),
    forall(member(Row, Rows), assertz(Row)).

add_data(Items) :-
    forall(member(data(Id, V2, V3, Code, S1, S2), Items),
           ( retractall(data(Id, _, _, _, _, _)),
             assertz(data(Id, V2, V3, Code, S1, S2)) )).

forward_chaining_portfolio(Mode, Order, BudgetA, BudgetB, BudgetC) :-
    findall(Key-item(Id, Cost, Benefit, Code),
            ( data(Id, V2, V3, Code, _, _),
              values(Mode, V2, V3, Cost, Benefit),
              rank_key(Mode, Cost, Benefit, Key) ),
            Pairs),
    ( Order == up -> sort(1, @=<, Pairs, Ranked) ; sort(1, @>=, Pairs, Ranked) ),
    retractall(item(_, _, _, _, _, _)),
    retractall(report(_, _, _, _, _, _, _)),
    take(Ranked, 1, BudgetA, BudgetB, BudgetC, 0, 0, 0).

values(benefit, Benefit, Cost, Cost, Benefit) :- !.
values(_, Cost, Benefit, Cost, Benefit).

rank_key(cost, Cost, _, Key) :- Key is float(Cost).
rank_key(benefit, _, Benefit, Key) :- Key is float(Benefit).
rank_key(costbenefit, Cost, Benefit, Key) :-
    ( Cost =:= 0 -> Key = zero_cost ; Key is Benefit / Cost ).

% Efficacy is the benefit taken per unit of cost taken, as the portfolio adapter reports it.
take([], _, LeftA, LeftB, LeftC, Total, Count, Benefit) :-
    Left is LeftA + LeftB + LeftC,
    ( Total =:= 0 -> Efficacy = 0 ; Efficacy is Benefit / Total ),
    assertz(report(Total, Left, LeftA, LeftB, LeftC, Count, Efficacy)).
take([_-item(Id, Cost, Benefit, Code)|Rest], Sort, A, B, C, Total, Count, Taken) :-
    (   funding_percent(Code, PA, PB, PC),
        ShareA is Cost * PA / 100, ShareA =< A,
        ShareB is Cost * PB / 100, ShareB =< B,
        ShareC is Cost * PC / 100, ShareC =< C
    ->  In = 1,
        A1 is A - ShareA, B1 is B - ShareB, C1 is C - ShareC,
        Total1 is Total + Cost, Count1 is Count + 1, Taken1 is Taken + Benefit
    ;   In = 0,
        A1 = A, B1 = B, C1 = C, Total1 = Total, Count1 = Count, Taken1 = Taken
    ),
    assertz(item(Id, Cost, Benefit, Code, In, Sort)),
    Sort1 is Sort + 1,
    take(Rest, Sort1, A1, B1, C1, Total1, Count1, Taken1).

get_data_items(N) :-
    findall(item(Id, Cost, Benefit, Code, In, Sort), item(Id, Cost, Benefit, Code, In, Sort), Items),
    batch(Items, N, Batch),
    forall(member(item(Id, Cost, Benefit, Code, In, Sort), Batch),
           ( var(Code) -> format("~w,~w,~w,,~w,~w;", [Id, Cost, Benefit, In, Sort])
           ; format("~w,~w,~w,~w,~w,~w;", [Id, Cost, Benefit, Code, In, Sort]) )).

batch(Items, N, Batch) :-
    length(Front, N), append(Front, Rest, Items), !,
    ( Batch = Front ; Rest \== [], batch(Rest, N, Batch) ).
batch(Items, _, Items) :-
    Items \== [].

data_report(Total, Left, LeftA, LeftB, LeftC, Count, Efficacy) :-
    report(Total, Left, LeftA, LeftB, LeftC, Count, Efficacy).
