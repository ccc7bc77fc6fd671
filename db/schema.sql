-- Serial numbers (rows put in by whoever sells the licences) and the log of every answer
create table if not exists sn (
    id serial primary key,
    number text not null unique,
    vatno text,
    cusname text,
    emailaddr text,
    expdate date,
    installkey bytea,
    token bytea,
    sessionkey bytea
);

create table if not exists requestlog (
    id serial primary key,
    created timestamp not null default now(),
    serialnum text,
    endpoint text not null,
    ip text,
    request text,
    response text,
    respcode int not null,
    fromcatch boolean not null
);
